/*
 * Attached bool property that, when true on a ListBox, hooks its Loaded event. On load, if
 * ItemsSource raises collection-change notifications, each change queues a dispatcher call that
 * scrolls the last item into view. Setting the property to false only unhooks Loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace F40Demo.Behaviors
{
    public static class AutoScrollListBoxBehavior
    {
        public static readonly DependencyProperty AutoScrollProperty =
        DependencyProperty.RegisterAttached("AutoScroll", typeof(bool), typeof(AutoScrollListBoxBehavior), new PropertyMetadata(false, OnAutoScrollChanged));
       
        public static bool GetAutoScroll(DependencyObject obj) => (bool)obj.GetValue(AutoScrollProperty);
        public static void SetAutoScroll(DependencyObject obj, bool value) => obj.SetValue(AutoScrollProperty, value);

        private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListBox listBox)
            {
                // Values set on anything other than a ListBox are stored but do nothing.
                if ((bool)e.NewValue)
                    listBox.Loaded += ListBox_Loaded;
                else
                    listBox.Loaded -= ListBox_Loaded;
            }
        }

        private static void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            var listBox = (ListBox)sender;
            // Only a source that raises CollectionChanged is watched, so a plain list or a null
            // source gets no scrolling. The source is read when Loaded fires, so a source assigned
            // after load is not watched until the next Loaded.
            if (listBox.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged collection)
            {
                collection.CollectionChanged += (s, args) =>
                      {
                      // Render priority lets the ListBox take in the change before ScrollIntoView
                      // runs. The Count check covers a removal or reset that leaves the list
                      // empty.
                      listBox.Dispatcher.BeginInvoke(new System.Action(() =>
                          {
                          if (listBox.Items.Count > 0)
                          {
                              var lastItem = listBox.Items[listBox.Items.Count - 1];
                              listBox.ScrollIntoView(lastItem);
                          }
                      }), System.Windows.Threading.DispatcherPriority.Render);
                  };
            }
        }
    }
}
