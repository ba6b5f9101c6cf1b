using System;
using System.Windows;
using System.Windows.Media;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Searches the visual tree depth-first for a descendant whose runtime type equals childType
    /// exactly; subclasses do not match.
    /// </summary>
    public static class UIChildFinder
    {
        public static DependencyObject FindChild(this DependencyObject reference, string childName, Type childType)
        {
            DependencyObject foundChild = null;
            if (reference != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(reference);
                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(reference, i);
                    // If the child is not of the request child type child
                    if (child.GetType() != childType)
                    {
                        // recursively drill down the tree
                        foundChild = FindChild(child, childName, childType);
                        // Stop at the first match found in a subtree so later siblings cannot
                        // overwrite it.
                        if (foundChild != null) break;
                    }
                    else if (!string.IsNullOrEmpty(childName))
                    {
                        var frameworkElement = child as FrameworkElement;
                        // If the child's name is set for search
                        if (frameworkElement != null && frameworkElement.Name == childName)
                        {
                            // if the child's name is of the request name
                            foundChild = child;
                            break;
                        }

                        // A match on type but not name may still hold the named element.
                        foundChild = FindChild(child, childName, childType);
                        if (foundChild != null) break;
                    }
                    else
                    {
                        // child element found.
                        foundChild = child;
                        break;
                    }
                }
            }

            // Null when reference is null, has no visual children yet, or nothing matches.
            return foundChild;
        }
    }
}
