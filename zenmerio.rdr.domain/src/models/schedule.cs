/*
 * Stores a job's run schedule, keyed by the job's own id, and turns it into a one-line text
 * summary.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using zenmerio.rdr.common;

namespace zenmerio.rdr.domain.models
{
    public class schedule
    {
        /// <summary>
        /// The primary key is also the foreign key to job, so a job can have at most one schedule
        /// row.
        /// </summary>
        [Key]
        [ForeignKey("job")]
        public int id { get; set; }
        public virtual job job { get; set; }
        
        public DateTime start_time { get; set; }
        public String days_of_week { get; set; }
        public Boolean is_interval { get; set; }
        public Int16 interval_value { get; set; }
        public IntervalUnit interval_unit { get; set; }
        public DateTime end_time { get; set; }

        /// <summary>
        /// A days_of_week of "*" becomes "every day"; any other value is used as it is. Interval
        /// case: "*", 15, 08:00 and 18:00 give "Runs every day 15 " followed by the interval_unit
        /// name and " between 08:00 and 18:00". Otherwise it gives "Runs every day at 08:00".
        /// </summary>
        public String Summary()
        {
            var daysRun = this.days_of_week == "*" ? "every day" : this.days_of_week;
            var runsText = "Runs " + daysRun + " {0}";

            if (this.is_interval)
            {
                return String.Format(runsText, interval_value) + " " + interval_unit + " between " + start_time.ToString("HH:mm") + " and " + end_time.ToString("HH:mm");
            }
            else
            {
                return String.Format(runsText, ("at " + start_time.ToString("HH:mm")));
            }
        }
    }
}
