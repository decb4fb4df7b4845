/*
 * Holds the name of the server that policy metadata refers to.
 */
namespace BusinessObjects
{
    public class ServerRefVO
    {
        public string ServerName { get; set; }
    }
}
