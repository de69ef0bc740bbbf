/*
 * Enumerates the object-name options None and Trim, with the values 0 and 1.
 */
namespace DbUp.Support.SqlServer
{
    public enum ObjectNameOptions
    {
        None = 0,
        Trim = 1
    }
}
