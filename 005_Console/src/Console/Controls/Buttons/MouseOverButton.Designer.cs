namespace Console.Controls.Buttons
{
    public partial class MouseOverButton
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.featureImagePictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.featureImagePictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // featureImagePictureBox
            // 
            this.featureImagePictureBox.BackColor = System.Drawing.Color.Transparent;
            this.featureImagePictureBox.Location = new System.Drawing.Point(2, 2);
            this.featureImagePictureBox.Name = "featureImagePictureBox";
            this.featureImagePictureBox.Size = new System.Drawing.Size(24, 24);
            this.featureImagePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.featureImagePictureBox.TabIndex = 0;
            this.featureImagePictureBox.TabStop = false;

            this.featureImagePictureBox.MouseLeave += new System.EventHandler(this.ChildControl_MouseLeave);
            this.featureImagePictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChildControl_MouseMove);
            this.featureImagePictureBox.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ChildControl_MouseClick);
            this.featureImagePictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ChildControl_MouseDown);
            this.featureImagePictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ChildControl_MouseUp);
            this.featureImagePictureBox.MouseEnter += new System.EventHandler(this.ChildControl_MouseEnter);
            // 
            // MouseOverButton
            // 
            this.Controls.Add(this.featureImagePictureBox);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "MouseOverButton";
            this.Size = new System.Drawing.Size(28, 28);
            this.EnabledChanged += new System.EventHandler(this.MouseOverButton_EnabledChanged);
            ((System.ComponentModel.ISupportInitialize)(this.featureImagePictureBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox featureImagePictureBox;
    }
}
