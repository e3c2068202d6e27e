/*
 * Chooses the data template for each item in the video views: a FeedItemInfo gets the
 * FeedItemTemplate resource and anything else gets VideoItemTemplate, both looked up through the
 * container element's resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorleVia
{
    public class GridViewTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            if (element != null && item != null)
            {
                if (item is VD.Core.FeedItemInfo)
                {
                    return element.FindResource("FeedItemTemplate") as DataTemplate;
                }
                else
                    return element.FindResource("VideoItemTemplate") as DataTemplate;
            }

            return element.FindResource("VideoItemTemplate") as DataTemplate;
        }
    }
}
