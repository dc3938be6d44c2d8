/*
 * A ToggleButton with an extra Icon dependency property holding an Image, null by default, that
 * styles and templates can bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TlcConnector.DataViewer
{
    public class DallavelToggleButton : ToggleButton
    {
        public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register("Icon", typeof(Image), typeof(DallavelToggleButton), new PropertyMetadata(null));

        public Image Icon
        {
            get { return (Image)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
