/*
 * Object that prints itself to the console or as a table row.
 */
namespace DORDEREN;

public interface IListable
{
    void ToConsole();
    TableString.Row ToRow();
}
