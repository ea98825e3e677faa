using System.Windows;
using System.Windows.Media;

namespace pelveVel.Utils {
	internal static class UiUtils {
		public static T FindParent<T>(this DependencyObject child) where T : DependencyObject {
			DependencyObject parentObject = VisualTreeHelper.GetParent(child);
			if (null == parentObject) return null;
			if (parentObject is T parent) {
				return parent;
			}
			return parentObject.FindParent<T>();
		}

		public static T FindChild<T>(this DependencyObject parent, string childName = null)
				where T : DependencyObject {
			if (parent == null) {
				return null;
			}

			T foundChild = null;
			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childrenCount; i++) {
				var child = VisualTreeHelper.GetChild(parent, i);
				// If the child is not of the request child type child
				if (!(child is T current)) {
					// recursively drill down the tree
					foundChild = FindChild<T>(child, childName);

					// If the child is found, break so we do not overwrite the found child. 
					if (foundChild != null) break;
				}
				else if (string.IsNullOrEmpty(childName)) {
					// If the child's name is not set for search
					foundChild = (T) child;
					break;
				}
				else if (child is FrameworkElement frameworkElement && frameworkElement.Name == childName) {
					// if the child's name is of the request name
					foundChild = (T) child;
					break;
				}
			}
			return foundChild;
		}
	}
}
