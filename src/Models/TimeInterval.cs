using System;
using System.Xml.Linq;
using TelnoLio.IKS.Utils;

namespace TelnoLio.IKS.Models
{
    /// <summary>
    /// Временной интервал
    /// </summary>
    [IKSBastionObject("Временной интервал")]
    public class TimeInterval : IBastionObject
    {
        /// <summary>
        /// Время с формате HH:mm:ss
        /// </summary>
        [IKSBastionObjectField()]
        public string TimeStart { get; set; }
        /// <summary>
        /// Время с формате HH:mm:ss
        /// </summary>
        [IKSBastionObjectField()]
        public string TimeEnd { get; set; }
        /// <summary>
        /// Действует в субботу
        /// </summary>
        [IKSBastionObjectField()]
        public int InSaturday { get; set; }
        /// <summary>
        /// Действует в воскресенье
        /// </summary>
        [IKSBastionObjectField()]
        public int InSunday { get; set; }
        /// <summary>
        /// Действует в праздничные дни
        /// </summary>
        [IKSBastionObjectField()]
        public int InHolidays { get; set; }

        /// <summary>
        /// Parameterless constructor leaves times null and the day flags at 0.
        /// </summary>
        public TimeInterval() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="xml">XML объект временного интервала</param>
        public TimeInterval(XElement xml)
        {
            if (xml == null)
                return;

            // Times are kept as strings, so their format is not checked here.
            TimeStart = xml.Attribute("TIMESTART")?.Value;
            TimeEnd = xml.Attribute("TIMEEND")?.Value;
            // Convert.ToInt32 on a null string gives 0, so a missing attribute means the flag is
            // off, but text that is not an integer throws a FormatException.
            InSaturday = Convert.ToInt32(xml.Attribute("INSATURDAY")?.Value);
            InSunday = Convert.ToInt32(xml.Attribute("INSUNDAY")?.Value);
            InHolidays = Convert.ToInt32(xml.Attribute("INHOLIDAYS")?.Value);
        }
    }
}
