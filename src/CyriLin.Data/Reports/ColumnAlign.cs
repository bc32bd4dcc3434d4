/*
 * Defines the three horizontal alignments a report column can use.
 */
namespace CyriLin.Data.Reports;

public enum ColumnAlign
{
    Left,
    Center,
    Right,
}
