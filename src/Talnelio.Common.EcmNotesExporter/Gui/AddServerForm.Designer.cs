namespace Talnelio.Common.EcmNotesExporter.Gui
{
  partial class AddServerForm
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button buttonAddServers;
    public System.Windows.Forms.TextBox textBox_ServerList;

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
      this.buttonAddServers = new System.Windows.Forms.Button();
      this.textBox_ServerList = new System.Windows.Forms.TextBox();
      this.SuspendLayout();
      // 
      // buttonAddServers
      // 
      this.buttonAddServers.Location = new System.Drawing.Point(66, 119);
      this.buttonAddServers.Name = "buttonAddServers";
      this.buttonAddServers.Size = new System.Drawing.Size(75, 23);
      this.buttonAddServers.TabIndex = 0;
      this.buttonAddServers.Text = "Add Servers";
      this.buttonAddServers.UseVisualStyleBackColor = true;
      this.buttonAddServers.Click += new System.EventHandler(this.buttonAddServers_Click);
      // 
      // textBox_ServerList
      // 
      this.textBox_ServerList.Location = new System.Drawing.Point(2, 12);
      this.textBox_ServerList.Multiline = true;
      this.textBox_ServerList.Name = "textBox_ServerList";
      this.textBox_ServerList.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.textBox_ServerList.ShortcutsEnabled = false;
      this.textBox_ServerList.Size = new System.Drawing.Size(219, 101);
      this.textBox_ServerList.TabIndex = 1;
      // 
      // AddServerForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(221, 147);
      this.Controls.Add(this.textBox_ServerList);
      this.Controls.Add(this.buttonAddServers);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "AddServerForm";
      this.ShowIcon = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Add Servers";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
