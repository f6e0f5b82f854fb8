/*
 * Describes one relay's configuration: a notifying Mode and InvertOutput pair, plus the bit-flag
 * and numeric codes that name relay conditions, weekdays and hysteresis sources. Setting either
 * property stores the value and then raises PropertyChanged with the property name, so bound views
 * refresh.
 */
using GalaSoft.MvvmLight;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace _lorvaVia_Extended.Model
{
    public class ConfigurableRelay : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Each member is a distinct bit, so several can be OR-ed into one mask, e.g.
        /// ALLOW_TO_CHARGE | J1772_CONNECTED = 0x0005; without [Flags], ToString on such a mask
        /// gives the number.
        /// </summary>
        public enum Conditions
        {
            RELAYS_COND_ALLOW_TO_CHARGE = 0x0001,
            RELAYS_COND_ALLOW_TO_DISCHARGE = 0x0002,
            RELAYS_COND_J1772_CONNECTED = 0x0004,
            RELAYS_COND_COMMUNICATION_ERROR = 0x0008,
            RELAYS_COND_EXCEED_VOLTAGE_MIN = 0x0010,
            RELAYS_COND_EXCEED_VOLTAGE_MAX = 0x0020,
            RELAYS_COND_EXCEED_TEMPERATURE_MIN = 0x0040,
            RELAYS_COND_EXCEED_TEMPERATURE_MAX = 0x0080,
            RELAYS_COND_IS_CHARGING = 0x0100
        }

        private Modes mode;

        public Modes Mode
        {
            get { return mode; }
            // Raises the event on every assignment, even when the value is unchanged.
            set 
            { 
                mode = value;
                OnPropertyChanged("Mode");
            }
        }

        public enum Modes
        {
            RELAYS_MODE_OFF = 0,
            RELAYS_MODE_TIME,
            RELAYS_MODE_HYSTERESIS,
            RELAYS_MODE_BOOLEAN
        }

        private bool invertOutput;

        public bool InvertOutput
        {
            get { return invertOutput; }
            set 
            { 
                invertOutput = value;
                OnPropertyChanged("InvertOutput");
            }
        }

        /// <summary>
        /// Bits differ from DayOfWeek numbering: 1 &lt;&lt; (int)DayOfWeek maps Sunday 0 to 0x01
        /// and Saturday 6 to 0x40; Monday | Friday is 0x22.
        /// </summary>
        public enum Days
        {
            Sunday = 0x01,
            Monday = 0x02,
            Tuesday = 0x04,
            Wednesday = 0x08,
            Thursday = 0x10,
            Friday = 0x20,
            Saturday = 0x40
        }

        public enum HysteresisModes
        {
            RELAYS_HYSTERESIS_TOTAL_VOLTAGE = 0,
            RELAYS_HYSTERESIS_SOC,
            RELAYS_HYSTERESIS_CELL_VOLTAGE_LOWEST,
            RELAYS_HYSTERESIS_CELL_VOLTAGE_HIGHEST,
            RELAYS_HYSTERESIS_CELL_TEMPERATURE_LOWEST,
            RELAYS_HYSTERESIS_CELL_TEMPERTURE_HIGHEST
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
