/*
 * Edits one Int32 through a slider, a text box and four step buttons, over the range min_value_ to
 * max_value_. value_ is the shared state: each path writes it, refreshes the other views and tells
 * the registered IValChangeObserver unless firing is disabled. Text is validated and coloured as
 * it is typed and applied on focus loss or editing_done, while cancel_editing suppresses that
 * commit. Step sizes come from the range by integer division, so small ranges can give steps of
 * zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace editorwpf {

    /// <summary>
    /// IntValControl.xaml の相互作用ロジック
    /// </summary>
    public partial class IntValControl : UserControl {

        /// <summary>
        /// Callbacks to a parent, each carrying the user data set by
        /// set_valchange_observer_userdata.
        /// </summary>
        internal interface IValChangeObserver {
            void value_changed(Int32 value, object user_data);
            void edit_focussed(object user_data);
            void edit_blurred(object user_data);
        }

        public IntValControl() {
            InitializeComponent();

            var c = new System.Windows.Media.Color();
            c.R = c.G = c.B = 0xdd;
            c.A = 255;
            brush_valid_ = new System.Windows.Media.SolidColorBrush(c);
            c.R = 255;
            c.G = c.B = 48;
            c.A = 255;
            brush_invalid_ = new System.Windows.Media.SolidColorBrush(c);

            textbox.Foreground = brush_valid_;
            update_textbox_control();
            set_slider_range();
            update_slider_pos();

            // Tags select the step in button_Click: 0 and 1 add a tenth and a hundredth of the
            // range, and 2 and 3 subtract them.
            button_plusplus.Tag = 0;
            button_plus.Tag = 1;
            button_minusminus.Tag = 2;
            button_minus.Tag = 3;
        }

        /// <summary>
        /// value_ is not clamped to the new bounds here. The slider limits its own position, and
        /// the number is clamped at the next text commit or button step.
        /// </summary>
        internal
        void set_range(Int32 min_val, Int32 max_val) {
            min_value_ = min_val;
            max_value_ = max_val;
            set_slider_range();
            update_slider_pos();
        }

        internal
        Int32 value() {
            return value_;
        }

        internal
        void set_value(Int32 value) {
            // Stored without clamping. Only a real change refreshes the views and fires.
            Int32 prev = value_;
            value_ = value;
            if (value != prev) {
                update_slider_pos();
                update_textbox_control();
                fire_valchange_event();
            }
        }

        internal
        void set_valchange_observer(IValChangeObserver observer) {
            observer_ = observer;
        }

        // 値がどれに紐づいているか識別するために追加で一緒に渡すデータ
        internal
        void set_valchange_observer_userdata(object user_data) {
            observer_user_data_ = user_data;
        }

        /// <summary>
        /// 値が変わった時に ValChangeObserver のコールバックが呼ばれる。      
        /// 解除するにはこの関数を呼ぶ
        /// </summary>
        internal
        void disable_event_firing() {
            disable_event_firing_ = true;
        }

        /// <summary>
        /// 値が変わった時に ValChangeObserver のコールバックを呼ばせる。      
        /// 解除したい時は disable_event_firing() で。
        /// </summary>
        internal
        void enable_event_firing() {
            disable_event_firing_ = false;
        }

        /// <summary>
        /// 編集モードのキャンセル（外から）
        /// </summary>
        internal
        void cancel_editing() {
            // The flag is raised only for the Focus call, so a textbox_LostFocus raised by it
            // skips the commit. The text is then rebuilt from value_, which also clears the
            // invalid flag.
            editing_cancelled_ = true;
            this.Focus();
            editing_cancelled_ = false;
            update_textbox_control();
        }

        /// <summary>
        /// 編集終了（外から）
        /// </summary>
        internal
        void editing_done() {
            // A successful commit fires even when the parsed number equals value_. Int32.Parse
            // rejects "3.5" and numbers beyond the Int32 range, so such text, like empty text,
            // restores the previous value. Example with range 0 to 100: "250" clamps to 100.
            this.Focus();
            validate_textbox_text(false);
            if (textbox_text_invalid_ || textbox.Text.Length == 0) {
                // 入力された文字列が正しくないと判断したら、テキストボックスに編集前の値に戻す
                textbox_text_invalid_ = false;
                update_textbox_control();
                return;
            }
            // Cannot throw: validate_textbox_text just parsed the same text with the same culture.
            value_ = Int32.Parse(textbox.Text, System.Globalization.CultureInfo.InvariantCulture);
            clamp();
            update_textbox_control();
            update_slider_pos();
            fire_valchange_event();
        }


        /// <summary>
        /// スライダーいじった
        /// </summary>
        void slider_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The cast truncates toward zero, so a slider value of 12.7 gives 12.
            update_var_from((Int32)e.NewValue);
        }

        /// <summary>
        /// テキストボックスがフォーカスを受け取った時
        /// </summary>
        void textbox_GotFocus(object sender, RoutedEventArgs e) {
            if (observer_ == null) { return; }
            observer_.edit_focussed(observer_user_data_);
        }

        /// <summary>
        /// テキストボックスの編集開始
        /// </summary>
        void textbox_TextChanged(object sender, TextChangedEventArgs e) {
            // Writes made by update_textbox_control are skipped; only user typing is validated.
            if (ignore_edit_change_event_) { return; }
            validate_textbox_text(false);
        }

        /// <summary>
        /// テキストボックス入力の受付終了時。現在値の更新
        /// </summary>
        void textbox_LostFocus(object sender, RoutedEventArgs e) {
            // Skipped during cancel_editing. Otherwise the observer hears edit_blurred before the
            // commit.
            if (!editing_cancelled_) {
                if (observer_ != null) {
                    observer_.edit_blurred(observer_user_data_);
                }
                editing_done();
            }
        }

        /// <summary>
        /// 十字ボタン処理
        /// </summary>
        void button_Click(object sender, RoutedEventArgs e) {
            var b = sender as Button;
            int d = 0;
            switch ((int)b.Tag) {
            // Steps use integer division of the range. A range of 0 to 100 gives steps of 10 and
            // 1. A range of 0 to 50 gives 5 and 0, so the small buttons then change nothing and
            // fire nothing.
            case 0: d = (max_value_ - min_value_) / 10; break;
            case 1: d = (max_value_ - min_value_) / 100; break;
            case 2: d = -((max_value_ - min_value_) / 10); break;
            case 3: d = -((max_value_ - min_value_) / 100); break;
            }
            int prev = value_;
            value_ += d;
            clamp();
            if (value_ != prev) {
                update_slider_pos();
                update_textbox_control();
                fire_valchange_event();
            }
        }




        /// <summary>
        /// スライダーに値範囲セット
        /// </summary>
        void set_slider_range() {
            // LargeChange and SmallChange are integer tenths and hundredths of the range, so any
            // range under 100 gives a SmallChange of 0.
            slider.Minimum = min_value_;
            slider.Maximum = max_value_;
            Int32 d = max_value_ - min_value_;
            slider.LargeChange = d / 10;
            slider.SmallChange = d / 100;
        }

        /// <summary>
        /// スライダーの位置を更新
        /// </summary>
        void update_slider_pos() {
            // The slider limits its own position to its range, while value_ keeps the number.
            slider.Value = value_;
        }

        /// <summary>
        /// スライダーの値から値更新
        /// </summary>
        void update_var_from_slider() {
            update_var_from((Int32)slider.Value);
        }

        /// <summary>
        /// 値のセット
        /// </summary>
        void update_var_from(Int32 val) {
            // Unchanged values neither refresh the text nor fire.
            Int32 prev = value_;
            value_ = val;
            if (value_ != prev) {
                update_textbox_control();
                fire_valchange_event();
            }
        }

        /// <summary>
        /// テキストボックスに値を反映させる
        /// </summary>
        void update_textbox_control() {
            // The text written here is the current value, so it is valid again.
            textbox_text_invalid_ = false;
            textbox.Foreground = textbox_text_invalid_ ? brush_invalid_ : brush_valid_;
            ignore_edit_change_event_ = true;
            // {0} writes the plain integer. The ignore flag keeps textbox_TextChanged from
            // revalidating this write.
            textbox.Text = String.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0}", value_);
            ignore_edit_change_event_ = false;
        }

        /// <summary>
        /// 入力された文字列を検証
        /// </summary>
        void validate_textbox_text(bool repaint_if_invalid) {
            // Empty text changes neither the flag nor the colour; only whether Int32.Parse
            // succeeds matters.
            string text_string = textbox.Text;
            if (text_string.Length > 0) {
                bool valid = true;
                try {
                    Int32.Parse(text_string, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) {
                    valid = false;
                }
                if (valid) {
                    textbox_text_invalid_ = false;
                    textbox.Foreground = brush_valid_;
                }
                else {
                    textbox_text_invalid_ = true;
                    textbox.Foreground = brush_invalid_;
                }
            }
        }

        /// <summary>
        /// 値が範囲内に収まるように補正
        /// </summary>
        void clamp() {
            // Example: with a range of 10 to 20, 25 becomes 20 and 3 becomes 10.
            value_ = Math.Max(min_value_, Math.Min(value_, max_value_));
        }

        /// <summary>
        /// このコントロールの値が変わったことを監視者に教えてあげる
        /// </summary>
        void fire_valchange_event() {
            // Disabling wins over a registered observer; value_ still changes.
            if (disable_event_firing_) { return; }
            if (observer_ == null) { return; }
            observer_.value_changed(value_, observer_user_data_);
        }


        IValChangeObserver observer_;
        object observer_user_data_;

        Int32 min_value_;
        /// <summary>
        /// Default range 0 to 100, with value 0.
        /// </summary>
        Int32 max_value_ = 100;
        Int32 value_;

        bool disable_event_firing_;

        bool textbox_text_invalid_;

        System.Windows.Media.Brush brush_valid_;
        System.Windows.Media.Brush brush_invalid_;

        bool ignore_edit_change_event_;

        bool editing_cancelled_;
    }
}
