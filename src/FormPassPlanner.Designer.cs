namespace SatTrack
{
    partial class FormPassPlanner
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tlpView = new System.Windows.Forms.TableLayoutPanel();
            this.timerUpdate = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tlpView
            // 
            this.tlpView.AutoScroll = true;
            this.tlpView.BackColor = System.Drawing.Color.LightSkyBlue;
            this.tlpView.ColumnCount = 2;
            this.tlpView.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpView.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpView.Location = new System.Drawing.Point(5, 5);
            this.tlpView.MinimumSize = new System.Drawing.Size(0, 50);
            this.tlpView.Name = "tlpView";
            this.tlpView.RowCount = 2;
            this.tlpView.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpView.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpView.Size = new System.Drawing.Size(1056, 626);
            this.tlpView.TabIndex = 0;
            // 
            // timerUpdate
            // 
            this.timerUpdate.Enabled = true;
            this.timerUpdate.Interval = 1000;
            this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
            // 
            // FormPassPlanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1066, 636);
            this.Controls.Add(this.tlpView);
            this.DoubleBuffered = true;
            this.Name = "FormPassPlanner";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.Text = "Planner for future passes";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormPassPlanner_FormClosing);
            this.Load += new System.EventHandler(this.FormPassPlanner_Load);
            this.LocationChanged += new System.EventHandler(this.FormPassPlanner_LocationChanged);
            this.SizeChanged += new System.EventHandler(this.FormPassPlanner_SizeChanged);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tlpView;
        private System.Windows.Forms.Timer timerUpdate;
    }
}
