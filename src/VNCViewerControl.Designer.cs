using System;

namespace EldaLio.VNCViewerControl
{
    public partial class VNCViewerControl
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            Cleanup();
            if( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.resizeTimer = new System.Windows.Forms.Timer( this.components );
            this.invalidationTimer = new System.Windows.Forms.Timer( this.components );
            this.SuspendLayout();

            // 
            // resizeTimer
            // 
            this.resizeTimer.Tick += new System.EventHandler( this.resizeTimer_Tick );
            //
            // invalidationTimer
            // 
            this.invalidationTimer.Interval = 10;
            this.invalidationTimer.Tick += new System.EventHandler( this.invalidationTimer_Tick );
            this.ResumeLayout( false );
        }
    }
}
