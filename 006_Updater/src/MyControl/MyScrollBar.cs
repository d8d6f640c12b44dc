/*
 * A vertical scroll bar that scrolls another control by shifting its Top position. Each scroll
 * event turns the change in Value into a pixel offset scaled by ItemCount, and setting a positive
 * ItemCount replays that step at once.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
namespace Updater.MyControl
{
    public class MyScrollBar : VScrollBar
    {
        public int ItemCount
        {
            get
            {
                return _itemCount;
            }
            set
            {
                _itemCount = value;
                if (value > 0)
                {
                    // Called with null arguments, which the handler never reads; ParentControl
                    // must already be set or this throws.
                    vScrollBar1_Scroll(null, null);
                }
            }
        }
        int _itemCount;
        public Control ParentControl { get; set; }
        int oldValue = 0;
        private System.ComponentModel.IContainer components = null;
        public MyScrollBar()
        {
            InitializeComponent();
        }
        private void vScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
            float relativeCoeff = System.Math.Abs(this.Value - oldValue);
            var percentage = this.ScrollBarPercentage(this.ParentControl.Height + 50);
                                                                                      // 上移
            if (this.Value > oldValue)
            {
                ParentControl.Top -= (int)(percentage * relativeCoeff);
            }
            // 下移
            else if (this.Value < oldValue)
            {
                ParentControl.Top += (int)(percentage * relativeCoeff);
            }
            // Remembering the last Value makes each event move the parent only by the difference
            // since the previous event.
            oldValue = this.Value;
        }
        private float ScrollBarPercentage(float height)
        {
            float max = ItemCount;
            // Pixels per unit of Value: parent height 450 plus the 50 added by the caller, minus
            // bar height 300, gives 200 pixels; over ItemCount 100 that is 2 pixels per unit.
            float viewp = height - this.Height;
            return viewp / max;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Scroll += vScrollBar1_Scroll;
        }
    }
}
