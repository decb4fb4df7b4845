/*
 * Lists the states that a policy's metadata may record.
 */
namespace BusinessObjects
{
    public enum PolicyState
    {
        New,
        Read,
        ReadAndEdit,
    }
}
