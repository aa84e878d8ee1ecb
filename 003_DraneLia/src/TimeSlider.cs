/*
 * Slider subclasses for picking times in seconds: TimeSlider rewrites the drag tooltip as mm:ss by
 * reaching Slider's private tooltip through reflection. PlayRangeSlider shows a play range as the
 * selection and, when a drag ends, moves whichever end of the range lies nearer the thumb.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Reflection;

namespace DraneLia
{
    public class TimeSlider : Slider
    {
        private ToolTip _autoToolTip = null;

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            FormatAutoToolTipContent();
        }

        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            FormatAutoToolTipContent();
        }

        /// <summary>
        /// The tooltip already holds the slider value as text; it is read back as seconds, for
        /// example 125.7 gives minutes 2 and seconds 125 - 120 = 5, shown as "02:05". Text that
        /// does not parse, including text already formatted, is left as it is.
        /// </summary>
        private void FormatAutoToolTipContent()
        {
            double dContent = 0.0;
            if (Double.TryParse(AutoToolTip.Content.ToString(), out dContent))
            {
                double minutes = Math.Floor(dContent / 60.0);
                AutoToolTip.Content = String.Format("{0:00}:{1:00}", minutes, Math.Floor(dContent) - (minutes * 60));
            }
        }

        /// <summary>
        /// Reads Slider's private "_autoToolTip" field through reflection and caches it after the
        /// first non-null result, so it relies on that field name.
        /// </summary>
        private ToolTip AutoToolTip
        {
            get
            {
                if (_autoToolTip == null)
                {
                    FieldInfo field = typeof(Slider).GetField("_autoToolTip", BindingFlags.Instance | BindingFlags.NonPublic);
                    _autoToolTip = field.GetValue(this) as ToolTip;
                }
                return _autoToolTip;
            }
        }
    }

    /// <summary>
    /// TimeSlider with a play range, in seconds, shown as its selection; Slider keeps LowerValue
    /// and UpperValue in order and within 0..Maximum. Dropping the thumb moves the nearer end of
    /// the range to it.
    /// </summary>
    public class PlayRangeSlider : TimeSlider
    {
        public PlayRangeSlider()
        {
            // With Maximum 0 the slider covers no range until a duration is assigned.
            Maximum = 0.0;
            IsSelectionRangeEnabled = true;
            AutoToolTipPlacement = AutoToolTipPlacement.TopLeft;
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            // For example, with range 10..50 and the thumb dropped at 20, 20 - 10 = 10 is less
            // than 50 - 20 = 30, so LowerValue becomes 20; a thumb exactly midway moves
            // UpperValue.
            if (Value - LowerValue < UpperValue - Value)
                LowerValue = Value;
            else
                UpperValue = Value;
        }

        public double LowerValue
        {
            get { return SelectionStart; }
            set { SelectionStart = value; }
        }

        public double UpperValue
        {
            get { return SelectionEnd; }
            set { SelectionEnd = value; }
        }
    }
}
