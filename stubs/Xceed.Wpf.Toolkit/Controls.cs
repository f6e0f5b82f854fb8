/*
 * STAND-IN for the Extended WPF Toolkit, which no registry here serves. It holds only the two
 * controls that ConfigurableRelayView uses, each a plain TextBox whose Value reads and writes its
 * text.
 */
using System;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : TextBox
    {
        public DateTime? Value
        {
            get
            {
                DateTime value;
                return DateTime.TryParse(Text, out value) ? value : (DateTime?)null;
            }
            set { Text = value.HasValue ? value.Value.ToShortTimeString() : ""; }
        }
    }

    public class IntegerUpDown : TextBox
    {
        public int? Value
        {
            get
            {
                int value;
                return int.TryParse(Text, out value) ? value : (int?)null;
            }
            set { Text = value.HasValue ? value.Value.ToString() : ""; }
        }
    }
}
