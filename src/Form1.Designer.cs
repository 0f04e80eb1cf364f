namespace BrisaBex;

partial class Form1
{
    private System.ComponentModel.IContainer? components = null;

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(0, 0);
        Text = "ValviNor Wallpaper";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }
}
