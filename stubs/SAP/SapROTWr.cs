// Stand-in for the SAP GUI running-object-table wrapper (SapROTWr): the member SapControl calls.
// SAP GUI is not on this machine, so no entry is registered and GetROTEntry finds none (null).
namespace SapROTWr
{
    public class CSapROTWrapper
    {
        public object GetROTEntry(string name)
        {
            return null;
        }
    }
}
