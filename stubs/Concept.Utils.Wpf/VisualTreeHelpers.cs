// Stand-in for the Concept HMI framework (Concept.Utils.Wpf): searches up and down the WPF visual tree.
using System.Windows;
using System.Windows.Media;

namespace Concept.Utils.Wpf
{
    public static class VisualTreeHelpers
    {
        /// <summary>
        /// The nearest visual ancestor of the element that is a T, or null.
        /// </summary>
        public static T FindFirstAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = element == null ? null : VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return (T)parent;
        }

        /// <summary>
        /// The first visual descendant of the element that is a T, depth first, or null.
        /// </summary>
        public static T GetVisualDescendent<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                T found = child as T ?? child.GetVisualDescendent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
