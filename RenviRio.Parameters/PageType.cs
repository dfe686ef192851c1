/*
 * The two kinds of page: parameters and live data.
 */
namespace RenviRio.Parameters
{
    public enum PageType
    {
        ParametersPage,
        LiveDataPage
    }
}
