/*
 * Draws a horizontal bar filled in proportion to Value within Minimum to Maximum. A text label is
 * split at the fill edge: white over the filled part and bar colour over the rest. The three
 * property setters keep min ≤ val ≤ max by moving the other bounds as needed. Each setter and
 * OnResize invalidates the control, so OnPaint always recomputes from the current fields.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace SolutionsFrameworkService.HPDIA.Controls
{
    public class HPProgressBar : UserControl
    {
        /// <summary>
        /// Starts as the range 0 to 100 with value 0.
        /// </summary>
        int min;
        int max = 100;
        int val;
        Color BarColor = System.Drawing.ColorTranslator.FromHtml("#0096D6");
        Font hpFont = new Font("IXVEVO Simplified", 11, FontStyle.Bold);

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }
    
        public int Minimum
        {
            get
            {
                return min;
            }
            set
            {
                // A negative minimum becomes 0. A minimum above max raises max with it. With max
                // 100, setting Minimum to 150 gives 150, 150, 150.
                if (value < 0)
                {
                    value = 0;
                }

                if (value > max)
                {
                    max = value;
                }
                min = value;

                if (val < min)
                {
                    val = min;
                }

                Invalidate();
            }           
        }
    
        public int Maximum
        {
            get
            {
                return max;
            }
            set
            {
                // A maximum below min drags min down. With min 20, setting Maximum to 10 sets min,
                // max and val to 10.
                if (value < min)
                {
                    min = value;
                }
                max = value;

                if (val > max)
                {
                    val = max;
                }

                Invalidate();
            } 
        }
    
        public int Value
        {
            get
            {
                return val;
            }
            set
            {
                // Clamps to the range, so with 0 to 100 a value of 130 is stored as 100.
                if (value < min)
                {
                    val = min;
                }
                else if (value > max)
                {
                    val = max;
                }
                else
                {
                    val = value;
                }
                Invalidate(this.ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
       
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            SolidBrush brush = new SolidBrush(BarColor);

            // Fraction of the range filled; with min 20, max 70 and val 45 it is 0.5. An empty
            // range (min equal to max) fills nothing.
            float percent = max == min ? 0 : (float)(val - min) / (max - min);
            Rectangle rect = this.ClientRectangle;
            // The fill width is a share of the client width. A 200 pixel control at 0.5 fills 100
            // pixels.
            rect.Width = (int)(rect.Width * percent);
            // Uses the themed bar background when visual styles allow it, otherwise a gray
            // outline.
            if (ProgressBarRenderer.IsSupported)
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, this.ClientRectangle);
            else
                g.DrawRectangle(System.Drawing.Pens.Gray, 0, 0, this.Width, this.Height);

            g.FillRectangle(brush, rect);

            // The label is the raw Value plus a percent sign. Under the default 0 to 100 range it
            // equals the fill percentage.
            string drawString = val.ToString() + "%";

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
           
            RectangleF rect1 = this.ClientRectangle;
            // The label's split point is the fill edge, from the same fraction as the fill above.
            rect1.Width = Convert.ToSingle(rect1.Width * percent);
            // The filled area and the rest become two regions. The same string is drawn twice,
            // each clipped to one region, so each part contrasts with what lies beneath it.
            Region darkRegion = new Region(rect1);
            
            Region lightRegion = new Region(this.ClientRectangle);
            lightRegion.Exclude(darkRegion);
            g.Clip = darkRegion;
            // The string's left edge starts at the horizontal middle, 4 pixels from the top.
            g.DrawString(drawString, hpFont, Brushes.White, this.Width / 2, 4);
            g.Clip = lightRegion;
            g.DrawString(drawString, hpFont, brush, this.Width / 2, 4);
            darkRegion.Dispose();
            lightRegion.Dispose();
            brush.Dispose();
        }
    }
}
