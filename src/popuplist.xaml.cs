/*
 * Shows a list of strings ten at a time in a popup, with "<<<" and ">>>" labels above and below
 * when earlier or later pages exist. show works out, from start_index, which page is visible and
 * how many entries it holds. up and down move the selection through the entries and those page
 * labels, wrapping within the page, and prepare_labels repaints the highlight after each change.
 * Moving to another page is done only by calling show again with a new start index. set_list must
 * be called before show, because hide drops the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for popuplist.xaml
    /// </summary>
    public partial class PopupList : Popup
    {
        internal interface IListener {
            void entered_char(Key c);
            void focus_lost();
        }

        public PopupList()
        {
            InitializeComponent();

            // The colors are swapped for the selection: normal text uses the highlight brush on a
            // transparent background, and the selected label uses the background brush on a
            // highlight fill.
            brush_background_ = new SolidColorBrush(new Color { A=255, R=64, G=64, B=64 });
            brush_highlight_ = new SolidColorBrush(new Color { A=255, R=255, G=200, B=145 });

            label_prev_page_ = new Label();
            label_prev_page_.HorizontalAlignment = HorizontalAlignment.Center;
            label_prev_page_.Margin = new Thickness(0);
            label_prev_page_.Padding = new Thickness(0, 1, 0, 1);
            label_prev_page_.Foreground = brush_highlight_;
            label_prev_page_.Content = "<<<";
            stackpanel.Children.Add(label_prev_page_);

            // The ten entry labels are created once and reused; prepare_labels changes only their
            // content, colors and visibility. The stack order is the previous-page label, the ten
            // entries, then the next-page label.
            labels_ = new Label[entries_per_page_];
            for (uint i=0; i<entries_per_page_; i++) {
                Label label = new Label();
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(0);
                label.Padding = new Thickness(0, 1, 0, 1);
                label.Foreground = brush_highlight_;
                label.Content = "LABEL";
                labels_[i] = label;
                stackpanel.Children.Add(label);
            }

            label_next_page_ = new Label();
            label_next_page_.HorizontalAlignment = HorizontalAlignment.Center;
            label_next_page_.Margin = new Thickness(0);
            label_next_page_.Padding = new Thickness(0, 1, 0, 1);
            label_next_page_.Foreground = brush_highlight_;
            label_next_page_.Content = ">>>";
            stackpanel.Children.Add(label_next_page_);
        }

        // public

        public const int PREV_IDX = -2;
        public const int NEXT_IDX = -1;

        internal void set_listener(IListener listener) {
            listener_ = listener;
        }

        internal void set_title(string title) {
            title_ = title;
        }

        internal void set_list(List<string> list) {
            list_ = list;
        }

        /// <summary>
        /// sel_index is a position within the page, and start_index is the list index of the page's
        /// first entry. The page is start_index / 10, while labels read list_ from start_index
        /// itself. Example: 23 items give 2 full pages plus rest 3, so pages_ = 3; with start_index
        /// 20, page_ = 2 is the last page and shows 3 entries. With 20 items, rest is 0 and the
        /// last page shows all 10. The method always returns true.
        /// </summary>
        internal bool show(uint sel_index, uint start_index) {
            sel_index_ = (int)sel_index;
            start_index_ = start_index;
            uint n = (uint)list_.Count;
            // An empty list closes the popup and still counts as success.
            if (n == 0) {
                IsOpen = false;
                return true; // all well, simply hide
            }

            pages_ = (int)(n / entries_per_page_);
            int rest = (int)(n % entries_per_page_);
            if (rest > 0) {
                pages_ ++;
            }

            page_ = (int)(start_index_ / entries_per_page_);
            if (page_ == pages_ - 1) {
                entries_this_page_ = (uint)(rest > 0 ? rest : (int)entries_per_page_);
            }
            else {
                entries_this_page_ = entries_per_page_;
            }

            // Each page label appears only when there is more than one page and a page exists in
            // that direction.
            have_next_entry_ = (pages_ > 1 && page_ < pages_ - 1);
            have_prev_entry_ = (pages_ > 1 && page_ > 0);

            prepare_labels();

            IsOpen = true;

            return true;
        }

        /// <summary>
        /// After hide, list_ is null, so set_list has to be called again before the next show.
        /// </summary>
        internal void hide() {
            IsOpen = false;
            list_ = null;
        }

        internal int sel_index() { return sel_index_; }
        internal uint start_index() { return start_index_; }
        internal uint entries_per_page() { return entries_per_page_; }

        /// <summary>
        /// Going down, the cycle is entry 0 to the last entry, then NEXT if present, then PREV if
        /// present, then back to 0. Example with both markers and 10 entries: 9 → NEXT → PREV → 0.
        /// With only PREV: 9 → PREV → 0. With no markers, the modulo below wraps 9 → 0.
        /// </summary>
        internal void down() {
            bool done = false;
            if (have_next_entry_) {
                if (sel_index_ == NEXT_IDX) { // go from NEXT
                    if (have_prev_entry_) {
                        sel_index_ = PREV_IDX;
                    }
                    else {
                        sel_index_ = 0;
                    }
                    done = true;
                }
                else if (sel_index_ + 1 == entries_this_page_) { // last entry, worldwrap
                    sel_index_ = NEXT_IDX;
                    done = true;
                }
            }

            if (!done && have_prev_entry_) {
                if (sel_index_ == PREV_IDX) { // go from PREV
                    sel_index_ = 0;
                    done = true;
                }
                else if (sel_index_ + 1 == entries_this_page_) { // last entry, worldwrap
                    sel_index_ = PREV_IDX;
                    done = true;
                }
            }

            if (!done) { // just go down, no divider to cross
                sel_index_ = (sel_index_ + 1) % (int)entries_this_page_;
            }

            prepare_labels();
        }

        /// <summary>
        /// Going up reverses the down cycle: 0 → PREV (if present) → NEXT (if present) → last
        /// entry. Example with only NEXT: 0 → NEXT → 9 on a full page.
        /// </summary>
        internal void up() {
            bool done = false;
            if (have_prev_entry_) {
                if (sel_index_ == PREV_IDX) { // go from PREV
                    if (have_next_entry_) {
                        sel_index_ = NEXT_IDX;
                    }
                    else {
                        sel_index_ = (int)entries_this_page_ - 1;
                    }
                    done = true;
                }
                else if (sel_index_ == 0) { // first entry, worldwrap
                    sel_index_ = PREV_IDX;
                    done = true;
                }
            }

            if (!done && have_next_entry_) {
                if (sel_index_ == NEXT_IDX) { // go from NEXT
                    sel_index_ = (int)entries_this_page_ - 1;
                    done = true;
                }
                else if (sel_index_ == 0) { // first entry, worldwrap
                    sel_index_ = NEXT_IDX;
                    done = true;
                }
            }

            if (!done) { // just go up, no divider to cross
                // Position 0 is handled separately because C# % keeps the sign, so (0 - 1) % 10
                // would give -1 and would match NEXT_IDX.
                if (sel_index_ == 0) {
                    sel_index_ = (int)entries_this_page_ - 1;
                }
                else {
                    sel_index_ = (sel_index_ - 1) % (int)entries_this_page_;
                }
            }

            prepare_labels();
        }

        // helpers

        private void prepare_labels() {
            // Relies on show having set list_, start_index_ and entries_this_page_. Unused labels
            // are Hidden rather than Collapsed, so they keep their layout space and the popup does
            // not change size between pages.
            if (have_prev_entry_) {
                label_prev_page_.Visibility = Visibility.Visible;
                label_prev_page_.Background = (sel_index_ == PREV_IDX ? brush_highlight_ : Brushes.Transparent);
                label_prev_page_.Foreground = (sel_index_ == PREV_IDX ? brush_background_ : brush_highlight_);
            }
            else {
                label_prev_page_.Visibility = Visibility.Hidden;
            }

            for (uint i=0; i<entries_this_page_; i++) {
                labels_[i].Content = list_[(int)(start_index_ + i)];
                labels_[i].Background = ((int)i == sel_index_ ? brush_highlight_ : Brushes.Transparent);
                labels_[i].Foreground = ((int)i == sel_index_ ? brush_background_ : brush_highlight_);
                labels_[i].Visibility = Visibility.Visible;
            }

            for (uint i=entries_this_page_; i<entries_per_page_; i++) {
                labels_[i].Visibility = Visibility.Hidden;
            }

            if (have_next_entry_) {
                label_next_page_.Visibility = Visibility.Visible;
                label_next_page_.Background = (sel_index_ == NEXT_IDX ? brush_highlight_ : Brushes.Transparent);
                label_next_page_.Foreground = (sel_index_ == NEXT_IDX ? brush_background_ : brush_highlight_);
            }
            else {
                label_next_page_.Visibility = Visibility.Hidden;
            }
        }

        // data

        private const uint entries_per_page_ = 10;
        private IListener listener_;
        private string title_;
        private List<string> list_;
        /// <summary>
        /// Signed so it can hold PREV_IDX and NEXT_IDX as well as positions 0 to 9.
        /// </summary>
        private int sel_index_;
        private uint start_index_;
        private int pages_;
        private int page_;
        private uint entries_this_page_;
        private bool have_next_entry_;
        private bool have_prev_entry_;
        private Label label_prev_page_;
        private Label label_next_page_;
        private Label[] labels_;
        private Brush brush_background_, brush_highlight_;
    }
}
