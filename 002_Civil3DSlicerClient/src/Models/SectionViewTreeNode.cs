using System.Collections.Generic;

namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// One node of the section-view tree the drawing reader returns. The same class serves all
    /// three levels: sample line group, then sample lines, then section views. Each level fills
    /// only the fields that apply to it.
    /// </summary>
    public class SectionViewTreeNode
    {
        public string Name { get; set; }

        /// <summary>
        /// Group level: the alignment the sample line group belongs to.
        /// </summary>
        public string AlignmentName { get; set; }

        /// <summary>
        /// Group level: the sample line group's handle.
        /// </summary>
        public string GroupHandle { get; set; }

        /// <summary>
        /// Sample-line level: the sample line's station.
        /// </summary>
        public double Station { get; set; }

        /// <summary>
        /// Section-view level: the section view's handle.
        /// </summary>
        public string SectionViewHandle { get; set; }

        public List<SectionViewTreeNode> Children { get; set; } = new List<SectionViewTreeNode>();
    }
}
