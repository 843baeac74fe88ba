/*
 * Declares the three kinds a column can be: text, number or date.
 */
namespace Obrovex.Tools;

public enum ColumnKind
{
    Text,
    Number,
    Date
}
