using System.Windows;
using System.Windows.Controls;

namespace TlcConnector.DataViewer
{
    /// <summary>
    /// The icon of an instrument family; in this plain form, the family's name.
    /// </summary>
    public class InstrumentIcon : TextBlock
    {
        public static readonly DependencyProperty FamilyProperty = DependencyProperty.Register(nameof(Family), typeof(string), typeof(InstrumentIcon),
            new PropertyMetadata(null, (sender, e) => ((InstrumentIcon)sender).Text = (string)e.NewValue));

        public string Family
        {
            get { return (string)GetValue(FamilyProperty); }
            set { SetValue(FamilyProperty, value); }
        }
    }
}
