/*
 * Holds one robot event as a plain property bag and prints itself through a shared property
 * describer.
 */
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using System;

namespace MonitorCalriNor.NetModel
{
    public class RobotEvent
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public long Source { get; set; }
        public long Destination { get; set; }
        /// <summary>
        /// Both timestamps are nullable, so a record can exist with either time absent.
        /// </summary>
        public DateTime? Inserted { get; set; }
        public DateTime? Served { get; set; }
        public int ProcesoID { get; set; }

        public override string ToString()
        {
            // Output shape is up to DescribeProperties, not fixed here.
            return GeneralUtil.DescribeProperties(this);
        }
    }
}
