/*
 * A DataGrid that scrolls to the last newly added item whenever its items change, so freshly
 * appended rows stay in view.
 */
using System.Collections.Specialized;
using System.Windows.Controls;

namespace EcoUpdater.Controls
{
    public class ScrollingDataGrid : DataGrid
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            // Remove and Reset notifications carry no new items, so they skip the scroll.
            if (e.NewItems != null)
            {
                int newItemsCount = e.NewItems.Count;
                if (newItemsCount > 0)
                    this.ScrollIntoView(e.NewItems[newItemsCount - 1]);
            }
            base.OnItemsChanged(e);
        }

    }

}
