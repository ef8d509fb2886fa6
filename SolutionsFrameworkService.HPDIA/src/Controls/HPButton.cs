/*
 * Draws a button with two rounded corners and centred white text. IsRedButton picks the colour
 * family, and Enabled picks between that colour and gray. Entering the mouse switches to the
 * darker highlight colour. Leaving the mouse, changing Enabled or setting IsRedButton restores the
 * normal colour through SetNormalColor. Each colour change is only a BackColor assignment plus
 * Invalidate, because DrawButton reads BackColor every time it paints.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using SolutionsFrameworkService.HPDIA.Utils;

namespace SolutionsFrameworkService.HPDIA.Controls
{
    public class HPButton : Button
    {
        // --------------------------------------------------------------------------
        // IXVEVO Color Palette
        // --------------------------------------------------------------------------
        Color hpBlueNormal = System.Drawing.ColorTranslator.FromHtml("#0096D6");
        Color hpBlueHiLite = System.Drawing.ColorTranslator.FromHtml("#006699");
        Color hpRedNormal = System.Drawing.ColorTranslator.FromHtml("#FFD7410B");
        Color hpRedHiLite = System.Drawing.ColorTranslator.FromHtml("#C1401A");

        /// <summary>
        /// Backing field for IsRedButton. The hover handler and SetNormalColor read it directly.
        /// </summary>
        private bool _IsRedButton;
        public bool IsRedButton
        {
            get
            {
                return _IsRedButton;
            }
            set
            {
                _IsRedButton = value;
                // Takes effect at once. On a disabled button, SetNormalColor still shows gray and
                // the chosen colour appears only when it is enabled again.
                SetNormalColor();
            }
        }

        // --------------------------------------------------------------------------
        // Constructor
        // --------------------------------------------------------------------------
        public HPButton()
        {
            // Hooks the mouse and Enabled events, applies the starting colour and sets the IXVEVO
            // Simplified font.
            InitializeComponent();
        }

        // --------------------------------------------------------------------------
        // Event Callbacks
        // --------------------------------------------------------------------------
        private void InitializeComponent()
        {
            this.MouseEnter += new System.EventHandler(HPButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(HPButton_MouseLeave);
            this.EnabledChanged += new System.EventHandler(HPButton_EnabledChanged);

            SetNormalColor();

            this.Font = new Font(new FontFamily("IXVEVO Simplified"), 9.75f, FontStyle.Bold);
        }

        private void HPButton_EnabledChanged(object sender, EventArgs e)
        {
            // Switches between the normal colour and gray whenever Enabled changes.
            SetNormalColor();
        }

        /// <summary>
        /// Does not call base.OnPaint, so none of the standard button look is drawn and DrawButton
        /// produces every pixel.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            this.SuspendLayout();

            Graphics g = pe.Graphics;
            
            DrawButton(g);

            this.ResumeLayout();
        }

        // --------------------------------------------------------------------------
        // Functions
        // --------------------------------------------------------------------------
        private void DrawButton(Graphics g)
        {
            // The corner size is a fifth of the height. With a 100x40 button it is 8. The
            // rectangles are 0,0 to 92,32 and 8,8 to 100,40, leaving 8x8 white squares at
            // top-right and bottom-left. Ellipses of diameter 16 then round off those squares.
            int borderSize = this.Height / 5;
            // The white clear is what shows through at the two cut corners.
            g.Clear(Color.White);
            SolidBrush brush = new SolidBrush(this.BackColor);
            g.FillRectangle(brush, 0, 0, this.Width - borderSize, this.Height - borderSize);
            g.FillRectangle(brush, borderSize, borderSize, this.Width - borderSize, this.Height - borderSize);
            // Set after the rectangles, so only the corner ellipses get smoothed edges.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, this.Width - (borderSize * 2), 0, borderSize * 2, borderSize * 2);
            g.FillEllipse(brush, 0, this.Height - (borderSize * 2), borderSize * 2, borderSize * 2);
            SolidBrush textBrush = new SolidBrush(Color.White);
            // Centres the text. With width 100 and text width 40, drawing starts at x 30.
            SizeF textSize = g.MeasureString(this.Text, this.Font);
            g.DrawString(this.Text, this.Font, textBrush, this.Width/2 - textSize.Width/2, this.Height/2 - textSize.Height/2);
            brush.Dispose();
            textBrush.Dispose();
            
        }
        void HPButton_MouseEnter(object sender, EventArgs e)
        {
            // Disabled buttons keep their gray on hover.
            if (Enabled)
            {
                this.BackColor = _IsRedButton ? hpRedHiLite : hpBlueHiLite;
                Invalidate();
            }
        }

        // --------------------------------------------------------------------------
        // Private Methods
        // --------------------------------------------------------------------------

        private void SetNormalColor()
        {
            // Shows a hand cursor only when the button can be clicked.
            if (Enabled) 
            { 
                BackColor = _IsRedButton ? hpRedNormal : hpBlueNormal;
                Cursor = Cursors.Hand;
            }
            else 
            {
                BackColor = Color.Gray;
                Cursor = Cursors.Default;
            }
            // Needed because changing the colour alone does not trigger DrawButton.
            Invalidate();
        }

        void HPButton_MouseLeave(object sender, EventArgs e)
        {
            // Restores the normal colour after the hover highlight.
            SetNormalColor();
        }

   }

}
