/*
 * Edits one float through three linked views: a slider, a text box and four step buttons. Each
 * path writes value_, refreshes the other views and calls the registered IValChangeObserver with
 * the value and user data, unless firing is disabled. The range is 0 to 1 while normalized_ is
 * set, and min_value_ to max_value_ otherwise. Text is checked and coloured as it is typed but
 * applied only on focus loss or editing_done. cancel_editing raises editing_cancelled_ around its
 * focus change so that losing focus does not apply the text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace editorwpf {

    /// <summary>
    /// FloatValControl.xaml の相互作用ロジック
    /// </summary>
    public partial class FloatValControl : UserControl {

        /// <summary>
        /// Callbacks for a parent: value_changed on each applied change, and edit_focussed and
        /// edit_blurred as the text box gains and loses focus. Each call carries the user data set
        /// by set_valchange_observer_userdata.
        /// </summary>
        internal interface IValChangeObserver {
            void value_changed(float value, object user_data);
            void edit_focussed(object user_data);
            void edit_blurred(object user_data);
        }


        public FloatValControl() {
            InitializeComponent();

            // Valid text is drawn light grey and invalid text red.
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

            // Tags pick the step in button_Click: 0 and 1 add 0.1 and 0.01, and 2 and 3 subtract
            // them.
            button_plusplus.Tag = 0;
            button_plus.Tag = 1;
            button_minusminus.Tag = 2;
            button_minus.Tag = 3;
        }

        /// <summary>
        /// 正規化フラグを設定する。正規化（0.0〜1.0）は行わない場合はスライダー範囲も設定し直してください
        /// </summary>
        internal void set_normalized(bool normalized) {
            // min_value_ and max_value_ are left alone, so turning normalization off again brings
            // back the last set_range. value_ itself is not clamped.
            normalized_ = normalized;
            set_slider_range();
            update_slider_pos();
        }

        /// <summary>
        /// 非正規化、つまり絶対値で値を扱う場合に値の範囲を指定
        /// </summary>
        internal
        void set_range(float min_val, float max_val) {
            // value_ is not clamped here and may lie outside the new range until a text commit or
            // a step button clamps it.
            min_value_ = min_val;
            max_value_ = max_val;
            normalized_ = false;
            set_slider_range();
            update_slider_pos();
        }

        /// <summary>
        /// 現在の値を取得
        /// </summary>
        internal
        float value() {
            return value_;
        }

        /// <summary>
        /// 現在の値を設定
        /// </summary>
        internal
        void set_value(float value) {
            // Stored without clamping. Only a real change updates the views and fires, so setting
            // the same value twice notifies once.
            float prev = value_;
            value_ = value;
            if (prev != value) {
                update_slider_pos();
                update_textbox_control();
                fire_valchange_event();
            }
        }

        /// <summary>
        /// 値が変わった時に値を監視するオブジェクトの登録
        /// </summary>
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
            // editing_cancelled_ is true only while Focus runs. A textbox_LostFocus raised by that
            // focus move therefore skips edit_blurred and the commit. The text is then rebuilt
            // from value_.
            textbox_text_invalid_ = false;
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
            // Unlike the other paths, a successful commit fires even when the parsed value equals
            // the current one. Example in normalized mode: "2.5" clamps to 1 and shows "1.0000",
            // while "x" or empty text restores the previous value's text.
            this.Focus();
            validate_textbox_text(false);
            if (textbox_text_invalid_ || textbox.Text.Length == 0) {
                textbox_text_invalid_ = false;
                update_textbox_control();
                return;
            }
            // Parse cannot throw here, because validate_textbox_text just accepted the same text
            // with the same culture.
            value_ = Single.Parse(textbox.Text, System.Globalization.CultureInfo.InvariantCulture);
            clamp();
            update_textbox_control();
            update_slider_pos();
            fire_valchange_event();
        }




        /// <summary>
        /// スライダーいじった
        /// </summary>
        void slider_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The slider keeps its value within its own range, so no clamp is applied; the double
            // is narrowed to float.
            update_floatvar_from((float)e.NewValue);
        }

        /// <summary>
        /// テキストボックスがフォーカスを受け取った時
        /// </summary>
        void textbox_GotFocus(object sender, RoutedEventArgs e) {
            // Only notifies the observer; the value is not touched when focus arrives.
            if (observer_ == null) { return; }
            observer_.edit_focussed(observer_user_data_);
        }

        /// <summary>
        /// テキストボックスの編集開始
        /// </summary>
        void textbox_TextChanged(object sender, TextChangedEventArgs e) {
            // update_textbox_control sets the ignore flag around its own writes, so only user
            // typing is validated.
            if (ignore_edit_change_event_) { return; }
            validate_textbox_text(false);
        }

        /// <summary>
        /// テキストボックス入力の受付終了時。現在値の更新
        /// </summary>
        void textbox_LostFocus(object sender, RoutedEventArgs e) {
            // Skipped while cancel_editing moves focus away. Otherwise the observer hears
            // edit_blurred before the text is committed.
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
            float d = 0;
            // Tag must hold a boxed int for this unboxing cast.
            switch ((int)b.Tag) {
            case 0: d = 0.1f; break;
            case 1: d = 0.01f; break;
            case 2: d = -0.1f; break;
            case 3: d = -0.01f; break;
            }
            // Steps are fixed and do not scale with set_range. Example: 0.95 plus 0.1 clamps to 1
            // and fires. At 1 the same button leaves the value unchanged, so nothing is updated or
            // fired.
            float prev = value_;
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
            // Normalized mode uses 0 to 1 with steps 0.01 and 0.001. Otherwise the steps are a
            // hundredth and a thousandth of the range, so 0 to 50 gives 0.5 and 0.05.
            slider.Minimum = normalized_ ? 0 : min_value_;
            slider.Maximum = normalized_ ? 1 : max_value_;
            float d = max_value_ - min_value_;
            if (!normalized_) {
                slider.LargeChange = d / 100f;
                slider.SmallChange = d / 1000f;
            }
            else {
                slider.LargeChange = 0.01;
                slider.SmallChange = 0.001;
            }
        }

        /// <summary>
        /// スライダーの位置を更新
        /// </summary>
        void update_slider_pos() {
            // The slider limits its own position to its range, while value_ keeps the number as it
            // is.
            slider.Value = value_;
        }

        /// <summary>
        /// スライダーの値から値更新
        /// </summary>
        void update_floatvar_from_slider() {
            update_floatvar_from((float)slider.Value);
        }

        /// <summary>
        /// 値のセット
        /// </summary>
        void update_floatvar_from(float val) {
            // Unchanged values neither refresh the text nor fire.
            float prev = value_;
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
            // The flag was just cleared, so this always picks the valid brush.
            textbox.Foreground = textbox_text_invalid_ ? brush_invalid_ : brush_valid_;
            ignore_edit_change_event_ = true;
            // f4 shows four decimals, so 0.5 becomes "0.5000". The ignore flag around the write
            // keeps textbox_TextChanged from revalidating it.
            textbox.Text = String.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0:f4}", value_);
            ignore_edit_change_event_ = false;
        }

        /// <summary>
        /// 入力された文字列を検証
        /// </summary>
        void validate_textbox_text(bool repaint_if_invalid) {
            // Empty text leaves both the flag and the colour as they were, and editing_done
            // handles empty text separately. The parsed number is discarded; only success matters.
            string text_string = textbox.Text;
            if (text_string.Length > 0) {
                bool valid = true;
                try {
                    Single.Parse(text_string, System.Globalization.CultureInfo.InvariantCulture);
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
            // Example: after set_range(2, 5), 7 becomes 5 and 1 becomes 2. In normalized mode the
            // bounds are 0 and 1.
            value_ = Math.Max(normalized_ ? 0f : min_value_, Math.Min(value_, normalized_ ? 1f : max_value_));
        }

        /// <summary>
        /// このコントロールの値が変わったことを監視者に教えてあげる
        /// </summary>
        void fire_valchange_event() {
            // Disabling takes precedence over a registered observer. The value still changes; only
            // the notification is dropped.
            if (disable_event_firing_) { return; }
            if (observer_ == null) { return; }
            observer_.value_changed(value_, observer_user_data_);
        }




        FloatValControl.IValChangeObserver observer_;
        object observer_user_data_;

        /// <summary>
        /// Defaults give a normalized 0 to 1 range with value 0.5. min_value_ and max_value_ apply
        /// only once normalization is off.
        /// </summary>
        float min_value_; 
        float max_value_ = 1;

        bool normalized_ = true;
        bool disable_event_firing_;

        float value_ = 0.5f;

        /// <summary>
        /// Set by validate_textbox_text and read by editing_done to refuse text that does not
        /// parse.
        /// </summary>
        bool textbox_text_invalid_;

        System.Windows.Media.Brush brush_valid_;
        System.Windows.Media.Brush brush_invalid_;

        /// <summary>
        /// Raised only while update_textbox_control writes the text.
        /// </summary>
        bool ignore_edit_change_event_;

        bool editing_cancelled_;
    }
}
