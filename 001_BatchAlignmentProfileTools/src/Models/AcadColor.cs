/*
 * Plain data holder pairing a colour's name, index and brush string.
 */
using System;
namespace BatchAlignmentProfileTools.Models;

public class AcadColor
{
    public string Name { get; set; } = string.Empty;
    public int Index { get; set; }
    public string HexBrush { get; set; } = string.Empty;
}
