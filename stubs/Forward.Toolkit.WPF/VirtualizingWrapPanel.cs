// Stand-in for Forward.Toolkit.WPF: a wrap panel for item lists that makes item containers on
// demand. This one makes every container at measure time (a ticket holds a few dozen questions)
// and lays them out left to right in rows.
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Forward.Toolkit.Controls
{
    public class VirtualizingWrapPanel : VirtualizingPanel
    {
        /// <summary>Makes the containers of the items from index to index, both included.</summary>
        public void CreateContainers(int from, int to)
        {
            var generator = ItemContainerGenerator;
            if (generator == null || from > to) return;
            var position = generator.GeneratorPositionFromIndex(from);
            using (generator.StartAt(position, GeneratorDirection.Forward, true))
            {
                for (var index = from; index <= to; index++)
                {
                    var child = (UIElement)generator.GenerateNext(out var isNew);
                    if (!isNew) continue;
                    var childPosition = generator.GeneratorPositionFromIndex(index);
                    var insertAt = childPosition.Index + (childPosition.Offset == 0 ? 0 : 1);
                    if (insertAt >= InternalChildren.Count) AddInternalChild(child);
                    else InsertInternalChild(insertAt, child);
                    generator.PrepareItemContainer(child);
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var owner = ItemsControl.GetItemsOwner(this);
            if (owner != null && owner.Items.Count > 0)
                CreateContainers(0, owner.Items.Count - 1);

            double width = 0, height = 0, rowWidth = 0, rowHeight = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
                var size = child.DesiredSize;
                if (rowWidth + size.Width > availableSize.Width && rowWidth > 0)
                {
                    width = Math.Max(width, rowWidth);
                    height += rowHeight;
                    rowWidth = rowHeight = 0;
                }
                rowWidth += size.Width;
                rowHeight = Math.Max(rowHeight, size.Height);
            }
            return new Size(Math.Max(width, rowWidth), height + rowHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double x = 0, y = 0, rowHeight = 0;
            foreach (UIElement child in InternalChildren)
            {
                var size = child.DesiredSize;
                if (x + size.Width > finalSize.Width && x > 0)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                child.Arrange(new Rect(new Point(x, y), size));
                x += size.Width;
                rowHeight = Math.Max(rowHeight, size.Height);
            }
            return finalSize;
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    break;
            }
            InvalidateMeasure();
        }
    }
}
