/*
 * Plain settable holder for a data channel's integer id, system id and name.
 */
namespace IxriVex
{
    public class TimeSeriesDatabaseDataChannel
    {
        public TimeSeriesDatabaseDataChannel()
        {
        }

        public int Id { get; set; }
        public string SystemId { get; set; }
        public string Name { get; set; }
    }
}
