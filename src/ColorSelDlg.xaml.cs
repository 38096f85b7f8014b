/*
 * Runs a modal RGB colour picker where each channel is a float from 0 to 1, shown both on a
 * ColorBar and in a text box, with a rectangle previewing the mix. The field result_ holds the
 * working colour. Setting ChosenColor seeds it, bar movements reach it through the
 * colorbar_observer_t adapter, and text commits write to it after parsing and clamping. Each path
 * then pushes the value to the other views. OK copies the three bar positions into result_ and
 * closes with DialogResult true, so ChosenColor afterwards reads the picked colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


namespace editorwpf {

    /// <summary>
    /// ColorSelDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class ColorSelDlg : Window {

        public ColorSelDlg() {
            InitializeComponent();

            // ２つの色を入力して初期化
            colorbar_r.set_colors(new Color32f(0,0,0), new Color32f(1,0,0));
            // Each bar gets black and its pure channel colour as its two end colours.
            colorbar_g.set_colors(new Color32f(0,0,0), new Color32f(0,1,0));
            colorbar_b.set_colors(new Color32f(0,0,0), new Color32f(0,0,1));

            // イベント監視
            colorbar_observer_ = new colorbar_observer_t(this);
            // All three bars share one observer, and each passes itself as user data.
            // colorbar_observer_t hands that user data to colorbar_val_changed as sender, which is
            // how the shared observer tells the channels apart.
            colorbar_r.set_observer(colorbar_observer_, colorbar_r);
            colorbar_g.set_observer(colorbar_observer_, colorbar_g);
            colorbar_b.set_observer(colorbar_observer_, colorbar_b);
        }


        /// <summary>
        /// 初期表示色（リニア）
        /// </summary>
        public Color32f ChosenColor {
            get { return result_; }
            set {
                // Builds a new Color32f from the channels of value, then moves the bars and
                // rewrites the text boxes to three decimals. Nothing is clamped here.
                result_ = new Color32f(value.R, value.G, value.B);
                colorbar_r.Pos = result_.R;
                colorbar_g.Pos = result_.G;
                colorbar_b.Pos = result_.B;
                update_colorval_edit(e_channel.CHANNEL_R, result_.R);
                update_colorval_edit(e_channel.CHANNEL_G, result_.G);
                update_colorval_edit(e_channel.CHANNEL_B, result_.B);
            }
        }




        #region Event

        /// <summary>
        /// OKボタン
        /// </summary>
        void clicked_ok(object sender, RoutedEventArgs e) {
            // Channels are read back from the bars, so text typed without pressing Return is not
            // included. Text that was committed has already moved its bar through
            // update_colorbar_control.
            result_.R = colorbar_r.Pos;
            result_.G = colorbar_g.Pos;
            result_.B = colorbar_b.Pos;
            // Setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// Cancelボタン
        /// </summary>
        void clicked_cancel(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        /// <summary>
        /// テキスト編集中のキー入力
        /// </summary>
        void edit_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // Return applies the box's text to its channel and Escape restores the text from
            // result_. Other keys pass through for normal editing.
            if (e.Key == Key.Return) {
                // The sender is mapped to a channel. Any box other than edit_r or edit_g counts as
                // blue.
                commit_editinput( sender == edit_r ? e_channel.CHANNEL_R : sender == edit_g ? e_channel.CHANNEL_G : e_channel.CHANNEL_B );
                // Marking the key handled stops it from routing further up the element tree.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape) {
                cancel_editinput( sender == edit_r ? e_channel.CHANNEL_R : sender == edit_g ? e_channel.CHANNEL_G : e_channel.CHANNEL_B );
                e.Handled = true;
            }
        }

        /// <summary>
        /// ColorBar で値が変わったら、中の 値と LineEdit の値表示
        /// </summary>
        void colorbar_val_changed(float val, object sender) {
            // Only the three known bars are matched. An unknown sender changes no channel but
            // still repaints the swatch.
            if (sender == colorbar_r) {
                result_.R = val;
                update_colorval_edit(e_channel.CHANNEL_R, val);
            }
            else if (sender == colorbar_g) {
                result_.G = val;
                update_colorval_edit(e_channel.CHANNEL_G, val);
            }
            else if (sender == colorbar_b) {
                result_.B = val;
                update_colorval_edit(e_channel.CHANNEL_B, val);
            }
            update_rectview_color();
        }

        #endregion //Event

        
        /// <summary>
        /// LineEdit で値入力
        /// </summary>
        void commit_editinput(e_channel ch) {
            // text_str stays null only when ch is none of the three enum values, and then nothing
            // happens.
            string text_str = null;
            switch (ch) {
            case e_channel.CHANNEL_R: text_str = edit_r.Text; break;
            case e_channel.CHANNEL_G: text_str = edit_g.Text; break;
            case e_channel.CHANNEL_B: text_str = edit_b.Text; break;
            }
            if (text_str == null) { return; }

            float f = 0;
            // Example: "1.5" parses, clamps to 1, moves the bar to 1 and reformats the box to
            // "1.000". "abc" fails, and the box is reset from result_.
            if (get_float_val(ref f, text_str)) {
                switch (ch) {
                case e_channel.CHANNEL_R: result_.R = f; break;
                case e_channel.CHANNEL_G: result_.G = f; break;
                case e_channel.CHANNEL_B: result_.B = f; break;
                }
                // ColorBar 側の表示値更新
                update_colorbar_control(ch);
                // LineEdit は小数点以下３桁で表示する
                update_colorval_edit(ch, f);
                update_rectview_color();
            }
            else { //入力値反映できなかったら元に戻す
                cancel_editinput(ch);
            }
        }

        /// <summary>
        /// LineEdit で値入力中にキャンセルされたので、値を元に戻す
        /// </summary>
        void cancel_editinput(e_channel ch) {
            // Text is rebuilt from result_, which holds the last accepted value, so any typing
            // since then is discarded.
            switch (ch) {
            case e_channel.CHANNEL_R: update_colorval_edit(ch, result_.R); break;
            case e_channel.CHANNEL_G: update_colorval_edit(ch, result_.G); break;
            case e_channel.CHANNEL_B: update_colorval_edit(ch, result_.B); break;
            }
        }



        /// <summary>
        /// 文字列から値を0〜1にクランプして取得する。
        /// 文字列が解析不能なら false を返す
        /// </summary>
        bool get_float_val(ref float out_, string text) {
            // out_ is written only on success, so a failed parse leaves the caller's variable as
            // it was.
            float f = 0;
            try {
                // InvariantCulture fixes the period as the decimal separator whatever the user's
                // locale, which matches the invariant formatting in update_colorval_edit.
                f = Single.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) {
                // Any exception from Parse, such as a format error, becomes false.
                return false;
            }
            // Example: -0.2 becomes 0 and 3 becomes 1.
            f = Math.Max(0f, Math.Min(f, 1f));
            out_ = f;
            return true;
        }

        /// <summary>
        /// Moves only the bar for ch, using the value already stored in result_. commit_editinput
        /// calls it after writing that channel.
        /// </summary>
        void update_colorbar_control(e_channel ch) {
            switch (ch) {
            case e_channel.CHANNEL_R: colorbar_r.Pos = result_.R; break;
            case e_channel.CHANNEL_G: colorbar_g.Pos = result_.G; break;
            case e_channel.CHANNEL_B: colorbar_b.Pos = result_.B; break;
            }
        }

        /// <summary>
        /// LineEdit の値表示をフォーマット整形して更新
        /// </summary>
        void update_colorval_edit(e_channel ch, float val) {
            // f3 keeps three decimals, so 0.5 shows as "0.500" and 0.12345 as "0.123". result_
            // keeps the unrounded value.
            switch (ch) {
            case e_channel.CHANNEL_R: edit_r.Text = String.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val); break;
            case e_channel.CHANNEL_G: edit_g.Text = String.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val); break;
            case e_channel.CHANNEL_B: edit_b.Text = String.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val); break;
            }
        }

        /// <summary>
        /// 色の表示更新
        /// </summary>
        void update_rectview_color() {
            // A new brush is built from the current result_ on each call.
            rect_viewcolor.Fill = new SolidColorBrush(color32f_to_wincolor(result_));
        }

        System.Windows.Media.Color color32f_to_wincolor(Color32f col) {
            // Each channel is scaled to 0 to 255 and rounded to nearest by adding 0.5 before
            // truncating: 0.5 gives 128, and 1 gives 255.5, which truncates to 255. The mask keeps
            // the low eight bits, so 1.1 gives 281 and then 25. Alpha is always opaque.
            return new System.Windows.Media.Color {
                R = (byte)((int)(col.R * 255f + 0.5f) & 255),
                G = (byte)((int)(col.G * 255f + 0.5f) & 255),
                B = (byte)((int)(col.B * 255f + 0.5f) & 255),
                A = 255,
            };
        }




    /// <summary>
    /// Channel selector used by every per-channel switch in the dialog.
    /// </summary>
    enum e_channel { CHANNEL_R, CHANNEL_G, CHANNEL_B  };

    /// <summary>
    /// Working colour shared by the bars, the text boxes, the swatch and ChosenColor.
    /// </summary>
    Color32f result_;
        colorbar_observer_t colorbar_observer_;
        /// <summary>
        /// Adapter that receives ColorBar callbacks. value_changed forwards the value, and the user
        /// data registered through set_observer, to colorbar_val_changed.
        /// </summary>
        class colorbar_observer_t : ColorBar.abs_observer_t {
            public override void value_changed(float value, object user_data) {
                target_.colorbar_val_changed(value, user_data);
            }
            ColorSelDlg target_;
            /// <summary>
            /// Private, so outside code cannot make an observer without a target.
            /// </summary>
            colorbar_observer_t() { }
            public colorbar_observer_t(ColorSelDlg target) { target_ = target; }
        }
    }
}
