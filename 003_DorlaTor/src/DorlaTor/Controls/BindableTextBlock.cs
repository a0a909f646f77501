/*
 * Turns a bindable collection of InlineVm items into the Inlines of a TextBlock, so view models
 * can supply styled text runs and inline buttons. Setting InlinesSource rebuilds the Inlines from
 * the new collection and subscribes to its change events. Later additions, removals and resets on
 * that collection are mirrored into the Inlines. AddInline builds each Run or button container and
 * tags it with its InlineVm through DataContext, which is how removal finds the matching Inline
 * again.
 */
using DorlaTor.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DorlaTor.Controls {
    // TextBlock with source for its Inlines property
    public class BindableTextBlock : TextBlock {
        /// <summary>
        /// Registered with a null default and OnPropertyChanged as the change callback, so
        /// assigning or rebinding the collection always passes through that callback.
        /// </summary>
        public static readonly DependencyProperty InlinesSourceProperty = DependencyProperty.Register(
          "InlinesSource", typeof(ObservableCollection<InlineVm>), typeof(BindableTextBlock),
          new UIPropertyMetadata(null, OnPropertyChanged));

        public ObservableCollection<InlineVm> InlinesSource {
            get { return (ObservableCollection<InlineVm>)GetValue(InlinesSourceProperty); }
            set { SetValue(InlinesSourceProperty, value); }
        }

        /// <summary>
        /// The previous collection is detached before the new one is attached, so edits to a
        /// replaced collection no longer reach this control.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            BindableTextBlock tb = sender as BindableTextBlock;
            if(tb == null) {
                return;
            }

            ObservableCollection<InlineVm> oldValue = e.OldValue as ObservableCollection<InlineVm>;
            if(oldValue != null) {
                oldValue.CollectionChanged -= tb.InlineCollectionChanged;
            }

            ObservableCollection<InlineVm> newValue = e.NewValue as ObservableCollection<InlineVm>;
            if(newValue != null) {
                // Existing inlines are cleared only when a non-null collection arrives, and the
                // new collection's items are then appended in order.
                tb.Inlines.Clear();
                newValue.CollectionChanged += tb.InlineCollectionChanged;
                foreach(InlineVm inlineVm in newValue) {
                    AddInline(tb, inlineVm);
                }
            }
        }

        /// <summary>
        /// Add takes the last entry of NewItems, which is the only entry for a single-item Add, and
        /// appends it at the end of Inlines whatever its index in the collection.
        /// </summary>
        private void InlineCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if(e.Action == NotifyCollectionChangedAction.Add) {
                int itemIndex = e.NewItems.Count - 1;

                InlineVm inlineVm = (InlineVm)e.NewItems[itemIndex];
                AddInline(this, inlineVm);
            }

            if(e.Action == NotifyCollectionChangedAction.Remove) {
                // Inlines are matched by the InlineVm stored in their DataContext by AddInline.
                // ToArray copies the matches first, so removing from Inlines does not disturb the
                // enumeration.
                foreach(var inl in Inlines.Where(inl => e.OldItems.Contains(inl.DataContext)).ToArray()) {
                    this.Inlines.Remove(inl);
                }
            }

            if(e.Action == NotifyCollectionChangedAction.Reset) {
                Inlines.Clear();
            }
        }

        private static void AddInline(BindableTextBlock tb, InlineVm inlineVm) {
            var buttonInline = inlineVm as InlineButtonVm;

            // The style is looked up from the TextBlock's parent, so the parent must be a
            // FrameworkElement and StyleKey must resolve there, or FindResource throws.
            Style inlineStyle = (Style)((FrameworkElement)tb.Parent).FindResource(inlineVm.StyleKey);
            Inline inlineToAdd = null;

            if(buttonInline == null) {
                inlineToAdd = new Run(inlineVm.Text) { Style = inlineStyle };
            } else {
                // An InlineButtonVm becomes a real Button carrying its command and parameter; any
                // other InlineVm becomes plain Run text.
                var button = new Button() {
                    Content = inlineVm.Text,
                    Command = buttonInline.Command,
                    CommandParameter = buttonInline.CommandParameter,
                    Style = inlineStyle
                };

                // The button is wrapped in InlineUIContainer because Inlines accepts only Inline
                // objects, and TextBottom aligns the button with the surrounding text.
                inlineToAdd = new InlineUIContainer(button) { BaselineAlignment = BaselineAlignment.TextBottom };
            }

            // This DataContext tag is what the Remove branch of InlineCollectionChanged compares
            // against.
            inlineToAdd.DataContext = inlineVm;

            tb.Inlines.Add(inlineToAdd);
        }
    }
}
