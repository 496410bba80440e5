/*
 * Shows one item at a time: every item container sits in the same Grid, and all containers except
 * the one at currentIndex are collapsed. A DispatcherTimer moves the index forward on each tick
 * and wraps back to the first item. A change to the items reapplies the same choice, and
 * containers created later get their visibility when they are prepared.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AutoUpdater.Controls
{
    /// <summary>
    /// 轮播控件：每次显示一项，每隔AutoPlayInterval切换到下一项，循环播放
    /// </summary>
    public class Carousel : ItemsControl
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private int currentIndex;

        public Carousel()
        {
            //所有项叠放在同一个Grid里，只显示当前项
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
            // Each tick asks for the next index, and ShowItem wraps it, so with 3 items index 2
            // becomes 3 % 3 = 0.
            timer.Tick += (sender, e) => ShowItem(currentIndex + 1);
        }

        /// <summary>
        /// 自动切换间隔
        /// </summary>
        public TimeSpan AutoPlayInterval
        {
            get { return timer.Interval; }
            set
            {
                timer.Interval = value;
                // A zero interval stops rotation and a positive one starts it.
                timer.IsEnabled = value > TimeSpan.Zero;
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            ShowItem(currentIndex);
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((UIElement)element).Visibility = Items.IndexOf(item) == currentIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowItem(int index)
        {
            // An empty list gives 0, and a stale index after removals is wrapped, so index 4 with
            // 3 items left becomes 1.
            currentIndex = Items.Count == 0 ? 0 : index % Items.Count;
            for (int i = 0; i < Items.Count; i++)
            {
                if (ItemContainerGenerator.ContainerFromIndex(i) is UIElement container)
                {
                    container.Visibility = i == currentIndex ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }
}
