// Stand-in for the Google2u plug-in: the marker interface of its generated spreadsheet rows.
namespace Google2u
{
    public interface IGoogle2uRow
    {
    }
}
