/*
 * Draws two vertical level meters on WPF canvases: an input/output meter that fills upward and an
 * AGC meter that fills downward from the top. Each meter pairs a bar image, whose height is set to
 * the clamped level, with a small pill image that marks a falling peak. Each meter keeps that peak
 * in its own MeterDecay instance. Callers place a meter at a canvas position and call SetLevel
 * repeatedly, so the pill drops only as fast as those calls arrive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace DraneLia
{
    #region IO Meter

    public class IoMeter : Canvas
    {
        public const uint MeterHeight = 105;
        public const uint MeterWidth = 8;

        /// <summary>
        /// A peak at or above this height switches the pill to the red image.
        /// </summary>
        public const uint RedHeight = 71;
        public const uint PillHeight = 3;
        public const uint PillWidth = 8;

        /// <summary>
        /// Levels above this are clamped. It is three units below MeterHeight, so the three-unit
        /// pill, placed at Top = MaxLevel - peak, still fits inside the meter when the peak is
        /// zero.
        /// </summary>
        public const uint MaxLevel = 102;

        private Image bar;
        private Image pill;

        private ImageSource  pillRed;
        private ImageSource pillGreen;

        private MeterDecay pillDecay = new MeterDecay();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x">Horizontal Postion</param>
        /// <param name="y">Vertical Postion</param>
        public IoMeter(double x, double y)
        {
            // Set position
            SetValue(LeftProperty, x);
            SetValue(TopProperty, y);

            // Load images
            bar = NewImage("meter_io.png", 0, 0, MeterWidth, MeterHeight);
            pill = new Image() { Height = PillHeight, Width = PillWidth };

            pillRed = Loaders.LoadImageSource("meter_red_pill.png");
            pillGreen = Loaders.LoadImageSource("meter_green_pill.png");

            pill.Source = pillGreen;

            // Add to controls
            Children.Add(bar);
            Children.Add(pill);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="meterImg">Meter Image</param>
        /// <param name="greenPill">Green Pill Image</param>
        /// <param name="redPill">Red Pill Image</param>
        /// <param name="x">Horizontal Postion</param>
        /// <param name="y">Vertical Postion</param>
        public IoMeter(string meterImg, string greenPill, string redPill, double x, double y)
        {
            // Set position
            SetValue(LeftProperty, x);
            SetValue(TopProperty, y);

            // Load images
            bar = NewImage(meterImg, 0, 0, MeterWidth, MeterHeight);
            pill = new Image() { Height = PillHeight, Width = PillWidth };

            pillRed = Loaders.LoadImageSource(redPill);
            pillGreen = Loaders.LoadImageSource(greenPill);

            pill.Source = pillGreen;

            // Add to controls
            Children.Add(bar);
            Children.Add(pill);
        }

        /// <summary>
        /// Sets meter level
        /// </summary>
        /// <param name="level">level value (0-102)</param>
        public void SetLevel(UInt32 level)
        {
            if (level > MaxLevel)
                level = MaxLevel;

            // NewImage turns the bar 180 degrees around its corner, so the height that is kept
            // stays anchored at the meter's bottom and the fill rises as the level grows.
            bar.Height = level;

            double  pillpos = pillDecay.GetLevel(level);

            if (pillpos >= RedHeight)
                pill.Source = pillRed;
            else
                pill.Source = pillGreen;

            // For example, a level of 80 gives a peak of 80, which is at least 71, so the pill
            // turns red and sits at Top 102 - 80 = 22. If the next level is 10, the peak only
            // falls to 79.4 and the pill stays red.
            pill.SetValue(TopProperty, MaxLevel - pillpos);
        }


        /// <summary>
        /// Rotating 180 degrees about the top-left corner moves the image up and left by its own
        /// size, so adding w and h to the position puts it back over the rectangle that starts at
        /// x, y.
        /// </summary>
        private Image NewImage(string imageName, double x, double y, uint w, uint h)
        {
            Image im = new Image() { Width = w, Height = h, Stretch = Stretch.None };
            im.Source = Loaders.LoadImageSource(imageName);

            Transform xform = new RotateTransform();
            xform.SetValue(RotateTransform.AngleProperty, 180.0);
            im.RenderTransform = xform;

            x += w;
            y += h;
            im.SetValue(LeftProperty, x);
            im.SetValue(TopProperty, y);

            return im;
        }

    }

    #endregion


    #region AGC

    public class AgcMeter : Canvas
    {
        public const uint MeterHeight = 88;
        public const uint MeterWidth = 8;

        public const uint PillHeight = 3;
        public const uint PillWidth = 8;

        public const uint MaxLevel = 85;

        private Image bar;
        private Image pill;

        private MeterDecay pillDecay = new MeterDecay();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x">Horizontal Postion</param>
        /// <param name="y">Vertical Postion</param>
        public AgcMeter(double x, double y)
        {
            // Set position
            SetValue(LeftProperty, x);
            SetValue(TopProperty, y);

            bar = new Image() { Width = MeterWidth, Height = MeterHeight, Stretch = Stretch.None };
            bar.Source = Loaders.LoadImageSource("meter_agc.png");
            pill = new Image() { Height = PillHeight, Width = PillWidth };
            pill.Source = Loaders.LoadImageSource("meter_green_pill.png");

            Children.Add(bar);
            Children.Add(pill);
        }

        /// <summary>
        /// Sets meter level
        /// </summary>
        /// <param name="level">level value (0-85)</param>
        public void SetLevel(UInt32 level)
        {
            if (level > MaxLevel)
                level = MaxLevel;

            // This bar is not rotated, so its fill grows downward from the top, and the pill's Top
            // is the peak itself; a level of 40 puts the pill at Top 40.
            bar.Height = level;
            double pillpos = pillDecay.GetLevel(level);
            pill.SetValue(TopProperty, pillpos);
        }

    }

    #endregion


    /// <summary>
    /// Holds a peak value. An equal or higher input replaces it at once, while a lower one lowers
    /// it by only 0.6, so falling from 80 to a steady 10 takes about 117 calls.
    /// </summary>
    class MeterDecay
    {
        private double level;

        public MeterDecay()
        {
            level = 0;
        }

        /// <summary>
        /// Adds level
        /// </summary>
        /// <param name="meterLevel">Meter current height</param>
        /// <returns>pill postion</returns>
        public double GetLevel(double meterLevel)
        {
            if (meterLevel >= level)
                level = meterLevel;
            else
                level -= 0.6;

            return level;
        }
    }

}
