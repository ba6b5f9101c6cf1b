/*
 * Lets the user reorder a ListView's rows by dragging one row onto another. The constructor hooks
 * four list events. A left press records the row index and point. A move past the system drag
 * distance starts DragDrop.DoDragDrop with that row's item. DragOver slides the drag image, and
 * Drop works out the target index and either raises ProcessDrop or moves the item in the
 * ObservableCollection. _startIndex and IsDragInProgress are shared by all handlers, and the
 * finally block after DoDragDrop clears them once the drag ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Utility.ServiceProviders.UI
{
    /// <summary>
    /// Lets the user reorder the items of a ListView, whose ItemsSource is an
    /// ObservableCollection&lt;T&gt;, by dragging one item to another row. A drop within the list
    /// raises ProcessDrop; when nothing handles it, the item is moved in the ItemsSource here.
    /// </summary>
    public class ListViewDragDropManager<T> where T : class
    {
        private ListView _listView;
        /// <summary>
        /// -1 means no row was pressed, so mouse moves start no drag; Drop and the end of a drag
        /// set it back to -1.
        /// </summary>
        private int _startIndex = -1;
        /// <summary>
        /// Held in list coordinates; it is used both for the drag-distance test and as the anchor
        /// for the drag image's vertical travel.
        /// </summary>
        private Point _startPos;
        private DragAdorner _adorner;

        public bool ShowDragAdorner { get; set; }
        public double DragAdornerOpacity { get; set; }
        /// <summary>
        /// True from the start of a reorder drag until it ends, including while the list's own
        /// Drop handlers run.
        /// </summary>
        public bool IsDragInProgress { get; private set; }

        public event EventHandler<ProcessDropEventArgs<T>> ProcessDrop;

        public ListViewDragDropManager(ListView listView, bool showDragAdorner)
        {
            _listView = listView;
            ShowDragAdorner = showDragAdorner;
            DragAdornerOpacity = 0.7;
            _listView.AllowDrop = true;
            _listView.PreviewMouseLeftButtonDown += listView_PreviewMouseLeftButtonDown;
            _listView.PreviewMouseMove += listView_PreviewMouseMove;
            _listView.DragOver += listView_DragOver;
            _listView.Drop += listView_Drop;
        }

        /// <summary>
        /// ContainerFromElement walks up from the hit element to the ListViewItem holding it. The
        /// result is null when the source is not a DependencyObject or lies outside every row, such
        /// as the empty area below the last row.
        /// </summary>
        private ListViewItem ItemUnder(object source)
        {
            DependencyObject element = source as DependencyObject;
            if (element == null)
                return null;
            return ItemsControl.ContainerFromElement(_listView, element) as ListViewItem;
        }

        private void listView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = ItemUnder(e.OriginalSource);
            _startIndex = item == null ? -1 : _listView.ItemContainerGenerator.IndexFromContainer(item);
            _startPos = e.GetPosition(_listView);
        }

        /// <summary>
        /// The drag starts once the mouse has moved past the system's minimum drag distance with
        /// the left button held, and runs until the item is dropped or the drag is cancelled.
        /// </summary>
        private void listView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (IsDragInProgress || _startIndex < 0 || e.LeftButton != MouseButtonState.Pressed)
                return;

            Vector diff = e.GetPosition(_listView) - _startPos;
            // The drag starts only when the move is strictly greater than the minimum on either
            // axis. For example, with a minimum of 4 on both axes, a move of (3, 4) waits, while
            // (0, 5) starts the drag.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            // When the row's container cannot be found or the item is not a T, the press is
            // forgotten, so further moves do nothing until the next press.
            ListViewItem item = (ListViewItem)_listView.ItemContainerGenerator.ContainerFromIndex(_startIndex);
            T data = _listView.Items[_startIndex] as T;
            if (item == null || data == null)
            {
                _startIndex = -1;
                return;
            }

            // Set before DoDragDrop because that call blocks until the drop, and listView_Drop
            // runs inside it and checks this flag.
            IsDragInProgress = true;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(_listView);
            if (ShowDragAdorner && layer != null)
            {
                Point itemPos = item.TranslatePoint(new Point(0, 0), _listView);
                _adorner = new DragAdorner(_listView, item, DragAdornerOpacity, itemPos, _startPos);
                layer.Add(_adorner);
            }

            try
            {
                DragDrop.DoDragDrop(_listView, new DataObject(typeof(T), data), DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally
            {
                if (_adorner != null)
                {
                    // layer is not null here, because an adorner is only created when the layer
                    // was found.
                    layer.Remove(_adorner);
                    _adorner = null;
                }
                IsDragInProgress = false;
                _startIndex = -1;
            }
        }

        private void listView_DragOver(object sender, DragEventArgs e)
        {
            if (IsDragInProgress && _adorner != null)
                _adorner.MoveTo(e.GetPosition(_listView));
        }

        /// <summary>
        /// A drop below the last row moves the item to the end of the list.
        /// </summary>
        private void listView_Drop(object sender, DragEventArgs e)
        {
            if (!IsDragInProgress || !e.Data.GetDataPresent(typeof(T)))
                return;

            ListViewItem target = ItemUnder(e.OriginalSource);
            // Example: with 5 items, a drop on empty space below the rows gives index 4; if row 4
            // was dragged, the check below ignores the drop.
            int newIndex = target == null ? _listView.Items.Count - 1 : _listView.ItemContainerGenerator.IndexFromContainer(target);
            if (newIndex < 0 || newIndex == _startIndex)
                return;

            // Effects starts as Move; a ProcessDrop handler may change it, and the value is
            // reported back to the drag source below.
            ProcessDropEventArgs<T> args = new ProcessDropEventArgs<T>(_startIndex, newIndex, (T)e.Data.GetData(typeof(T)), DragDropEffects.Move);
            if (ProcessDrop != null)
            {
                ProcessDrop(this, args);
            }
            else
            {
                // If ItemsSource is not an ObservableCollection<T>, nothing moves, but the drop
                // still reports Move.
                ObservableCollection<T> items = _listView.ItemsSource as ObservableCollection<T>;
                if (items != null)
                    items.Move(_startIndex, newIndex);
            }
            e.Effects = args.Effects;
            _startIndex = -1;
        }

        /// <summary>
        /// Shows the dragged row's look under the mouse while it is dragged over the list.
        /// </summary>
        private class DragAdorner : Adorner
        {
            private Rectangle _child;
            private Point _itemPos;
            private Point _startPos;
            private Vector _offset;

            /// <summary>
            /// The row's image is drawn with a VisualBrush sized to the row's current ActualWidth
            /// and ActualHeight.
            /// </summary>
            public DragAdorner(UIElement adornedElement, FrameworkElement item, double opacity, Point itemPos, Point startPos)
                : base(adornedElement)
            {
                _child = new Rectangle();
                _child.Width = item.ActualWidth;
                _child.Height = item.ActualHeight;
                _child.Fill = new VisualBrush(item);
                _child.Opacity = opacity;
                _itemPos = itemPos;
                _startPos = startPos;
                // Keeps the image out of hit testing, so the mouse reaches the rows beneath it.
                IsHitTestVisible = false;
                AddVisualChild(_child);
                MoveTo(startPos);
            }

            public void MoveTo(Point mousePos)
            {
                // X stays at the row's left edge, and Y follows only the mouse's vertical travel
                // since the press. Example: a row at (0, 40) pressed at y 50 with the mouse now at
                // y 80 gives an offset of (0, 70). In the constructor Parent is still null, so
                // only the offset is stored.
                _offset = new Vector(_itemPos.X, _itemPos.Y + mousePos.Y - _startPos.Y);
                AdornerLayer layer = Parent as AdornerLayer;
                if (layer != null)
                    layer.Update(AdornedElement);
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                return _child;
            }

            protected override Size MeasureOverride(Size constraint)
            {
                _child.Measure(constraint);
                return _child.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                _child.Arrange(new Rect(_child.DesiredSize));
                return finalSize;
            }

            /// <summary>
            /// The layer asks for this transform when Update runs, so the image's position is the
            /// base transform followed by the translation by _offset.
            /// </summary>
            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                GeneralTransformGroup group = new GeneralTransformGroup();
                group.Children.Add(base.GetDesiredTransform(transform));
                group.Children.Add(new TranslateTransform(_offset.X, _offset.Y));
                return group;
            }
        }
    }

    public class ProcessDropEventArgs<T> : EventArgs where T : class
    {
        public ProcessDropEventArgs(int oldIndex, int newIndex, T dataItem, DragDropEffects effects)
        {
            OldIndex = oldIndex;
            NewIndex = newIndex;
            DataItem = dataItem;
            Effects = effects;
        }

        public int OldIndex { get; private set; }
        public int NewIndex { get; private set; }
        public T DataItem { get; private set; }
        /// <summary>
        /// The effect the drop reports back to the drag source.
        /// </summary>
        public DragDropEffects Effects { get; set; }
    }
}
