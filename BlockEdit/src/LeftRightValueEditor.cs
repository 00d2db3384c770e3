/*
 * Provides a labelled numeric control that the user nudges with left and right arrow buttons, with
 * the value shown in yellow under the label. Each frame, DrawContents checks which button is held.
 * It steps the value once on the first frame of a press, then again on every frame once the press
 * has lasted over half a second. It then clamps or wraps the value into MinValue..MaxValue and
 * refreshes the text. LeftRightAngleEditor reuses it for whole-degree angles with an image label.
 */
using System;
using PixelEngine;

namespace BlockEdit {
    public class LeftRightValueEditor : HorizontalStack {
        /// <summary>
        /// Setting Value rounds to three decimals, so 0.12345 becomes 0.123, and refreshes the
        /// displayed text.
        /// </summary>
        public float Value {
            get => value;
            set { 
                this.value = ((float)Math.Round(value * 1000) / 1000);
                UpdateText();
            }
        }

        public float Sensitivity { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public bool WrapAround { get; set; }
        public bool IntAlign { get; set; }

        private float value;
        private ToolTouchButton left;
        private ToolTouchButton right;
        private TextBlock valueText;
        /// <summary>
        /// Time the current button has been held; zero marks the first frame of a new press.
        /// </summary>
        private float pressedSeconds;
        private VerticalStack wrapper;

        public LeftRightValueEditor(string label) : this(new TextBlock(label) {VerticalAlignment = EVerticalAlignment.Center}) { }

        public LeftRightValueEditor(UIElement label) {
            Children.Add(left = new ToolTouchButton("ArrowLeft") {VerticalAlignment = EVerticalAlignment.Center, PlaySound = false});

            wrapper = new VerticalStack() {
                HorizontalPadding = PixGame.PixelScale * 10,
                HorizontalAlignment = EHorizontalAlignment.Right,
                VerticalAlignment = EVerticalAlignment.Center,
                Greedy = true
            };
            
            Children.Add(wrapper);
            wrapper.Children.Add(label);
            
            wrapper.Children.Add(valueText = new TextBlock {HorizontalAlignment = EHorizontalAlignment.Right, VerticalAlignment = EVerticalAlignment.Center, TextColor = PixColor.Yellow});
            
            Children.Add(right = new ToolTouchButton("ArrowRight") {VerticalAlignment = EVerticalAlignment.Center, HorizontalAlignment = EHorizontalAlignment.Left, PlaySound = false});

            // Value is set only after valueText and wrapper exist, because its setter calls
            // UpdateText, which uses both.
            Value = 0;
            MinValue = 0;
            MaxValue = 1;
            Sensitivity = 0.2f;
        }

        protected override void DrawContents() {
            // The left button is checked first, so if both are held only the left one acts.
            if (left.Pressed) {
                if (pressedSeconds == 0 || pressedSeconds > 0.5f) {
                    if (pressedSeconds == 0) {
                        PixGame.Instance.PlaySound("MenuSelect");
                    }
                    
                    if (IntAlign) {
                        value--;
                    }
                    else {
                        if (pressedSeconds == 0) {
                            Value -= 0.01f;
                        }
                        else {
                            // After the first half second, movement scales with frame time: with
                            // Sensitivity 0.2 the value falls by 0.2 per second held, whatever the
                            // frame rate.
                            Value -= PixGame.Instance.SecondsElapsed*Sensitivity;
                        }
                    }
                }

                pressedSeconds += PixGame.Instance.SecondsElapsed;

                // Wrapping shifts by the full range: in the angle editor, 0 stepped left to -1
                // becomes 359.
                if (value < MinValue) {
                    if (WrapAround) {
                        value += (MaxValue - MinValue);
                    }
                    else {
                        value = MinValue;
                    }
                }

                UpdateText();
            }
            else if (right.Pressed) {
                if (pressedSeconds == 0 || pressedSeconds > 0.5f) {
                    if (pressedSeconds == 0) {
                        PixGame.Instance.PlaySound("MenuSelect");
                    }

                    if (IntAlign) {
                        value++;
                    }
                    else {
                        if (pressedSeconds == 0) {
                            value += 0.01f;
                        } else {
                            value += PixGame.Instance.SecondsElapsed * Sensitivity;
                        }
                    }
                }

                pressedSeconds += PixGame.Instance.SecondsElapsed;

                // The maximum itself is allowed and only values above it wrap, so in the angle
                // editor 360 stepped right to 361 becomes 1.
                if (value > MaxValue) {
                    if (WrapAround) {
                        value -= MaxValue-MinValue;
                    } else {
                        value = MaxValue;
                    }
                }

                UpdateText();
            } else {
                // Releasing both buttons resets the hold timer, so the next press steps once
                // straight away.
                pressedSeconds = 0;
            }

            base.DrawContents();
        }

        private void UpdateText() {
            valueText.Text = GetValueText();
            wrapper.UpdateContentLayout();
        }

        /// <summary>
        /// Integer-aligned editors show no decimals and others show two; subclasses can override
        /// the formatting.
        /// </summary>
        protected virtual string GetValueText() {
            if (IntAlign) {
                return Value.ToString("0");
            } else return Value.ToString("0.00");
        }
    }

    /// <summary>
    /// Angle editor covering 0 to 360 in whole steps; with IntAlign set, DrawContents steps by one
    /// and does not use Sensitivity.
    /// </summary>
    public class LeftRightAngleEditor : LeftRightValueEditor {
        public LeftRightAngleEditor(string imageName) : base(new ImageElement(imageName) {VerticalAlignment = EVerticalAlignment.Center}) {
            Sensitivity = 2;
            MinValue = 0;
            MaxValue = 360;
            IntAlign = true;
        }
    }
}
