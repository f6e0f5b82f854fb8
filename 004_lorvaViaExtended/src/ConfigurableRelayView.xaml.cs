/*
 * A user control that presents one relay's settings as typed properties backed directly by its
 * controls, with no fields of its own. Getters read the current control state and setters write it
 * back, so the controls are the only copy of the values. Day and condition flag sets are built
 * from checkbox Tag strings parsed as integers. The private handlers RelaysChanged and
 * SelectionChanged both raise ValueUpdated, which tells listeners that something changed but not
 * what, so they must reread the properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using _lorvaVia_Extended.Model;

namespace _lorvaVia_Extended 
{
    /// <summary>
    /// Логика взаимодействия для ConfigurableRelayView.xaml
    /// </summary>
    public partial class ConfigurableRelayView : UserControl
    {
        /// <summary>
        /// Raised with empty arguments on any relay setting change.
        /// </summary>
        public event EventHandler ValueUpdated;

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnValueUpdated(EventArgs e)
        {
            EventHandler handler = ValueUpdated;
            if(handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// Ignores the sender and just forwards the change to ValueUpdated.
        /// </summary>
        private void RelaysChanged(object sender, EventArgs e)
        {
            OnValueUpdated(EventArgs.Empty);
        }
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnValueUpdated(EventArgs.Empty);
        }

        public ConfigurableRelay.Modes Mode
        {
            get
            {
                // Relies on the combo item order matching the numeric values of Modes, so index 2
                // maps to the Modes value 2.
                return (ConfigurableRelay.Modes)Relay_Mode.SelectedIndex;
            }
            set
            {
                Relay_Mode.SelectedIndex = (int)value;
            }
        }

        public bool InvertOutput
        {
            get
            {
                // The cast from the nullable IsChecked assumes the box holds a definite true or
                // false.
                return (bool)Relay_Invert.IsChecked;
            }
            set
            {
                Relay_Invert.IsChecked = value;
            }
        }

        public ConfigurableRelay.Days DayTimeDays
        {
            get
            {
                // Starts with no days and ORs in the flag from each checked box's Tag, so boxes
                // tagged "1" and "4" give 5.
                ConfigurableRelay.Days ret = 0;
                foreach (CheckBox box in Relay_DayTime_Days.Items)
                {
                    if ((bool)box.IsChecked)
                    {
                        ret = ret | (ConfigurableRelay.Days)int.Parse((string)box.Tag);
                    }
                }
                return ret;
            }
            set
            {
                foreach (CheckBox box in Relay_DayTime_Days.Items)
                {
                    // Both sides are narrowed to a byte before masking, so value 5 checks the
                    // boxes tagged "1" and "4" and clears the one tagged "2".
                    if(((byte)int.Parse((string)box.Tag) & (byte)value) != 0)
                    {
                        box.IsChecked = true;
                    }
                    else
                    {
                        box.IsChecked = false;
                    }
                }
            }
        }

        public ConfigurableRelay.Conditions Conditions
        {
            get
            {
                // Builds the condition flags the same way as DayTimeDays, from the Tag values of
                // the checked boxes.
                ConfigurableRelay.Conditions ret = 0;
                foreach (CheckBox box in Relay_Conditions.Items)
                {
                    if ((bool)box.IsChecked)
                    {
                        ret = ret | (ConfigurableRelay.Conditions)int.Parse((string)box.Tag);
                    }
                }
                return ret;
            }
            set
            {
                foreach (CheckBox box in Relay_Conditions.Items)
                {
                    // Mirrors the getter, so reading Conditions right after setting it returns the
                    // same flags that the boxes can represent.
                    if (((byte)int.Parse((string)box.Tag) & (byte)value) != 0)
                    {
                        box.IsChecked = true;
                    }
                    else
                    {
                        box.IsChecked = false;
                    }
                }
            }
        }

        public DateTime DayTimeFrom
        {
            get
            {
                // The cast assumes the picker currently holds a time.
                return (DateTime)Relay_DayTimeFrom.Value;
            }
            set
            {
                Relay_DayTimeFrom.Value = value;
            }
        }

        public DateTime DayTimeTo
        {
            get
            {
                return (DateTime)Relay_DayTimeTo.Value;
            }
            set
            {
                Relay_DayTimeTo.Value = value;
            }
        }

        public ConfigurableRelay.HysteresisModes HysteresisMode
        {
            get
            {
                // The list order must match the numeric values of HysteresisModes.
                return (ConfigurableRelay.HysteresisModes)Relay_Hysteresis_Variable.SelectedIndex;
            }
            set
            {
                Relay_Hysteresis_Variable.SelectedIndex = (int)value;
            }
        }

        public int HysteresisOffLevel
        {
            get
            {
                return (int)Relay_Hysteresis_Off_Value.Value;
            }
            set
            {
                Relay_Hysteresis_Off_Value.Value = value;
            }
        }

        public int HysteresisOnLevel
        {
            get
            {
                return (int)Relay_Hysteresis_On_Value.Value;
            }
            set
            {
                Relay_Hysteresis_On_Value.Value = value;
            }
        }

        public ConfigurableRelayView()
        {
            InitializeComponent();
        }
    }
}
