namespace LorveTroControl;

public partial class Form1 : Form
{
    private TabControl tabControl1;
    private TabPage tabPage1;
    private TabPage tabPage2;
    private TabPage tabPage3;
    private SplitContainer splitContainer1;
    private SplitContainer splitContainer2;
    private RichTextBox richTextBoxOutput;
    private Button button1;
    private Button button2;
    private Button button5;
    private TableLayoutPanel tableLayoutPanel1;
    private TableLayoutPanel tableLayoutPanel2;
    private TabPage tabPage4;
    private TableLayoutPanel tableLayoutPanel3;
    private TabPage tabPage5;
    
    private System.ComponentModel.IContainer components = null;
    private ToolTip toolTip;
    private TableLayoutPanel panel2Table;
    private DataGridView settingsGrid;
    private DataGridView channelGrid;
    private Panel editorPanel;
    private StatusStrip statusStrip;
    private ToolStripStatusLabel statusLabel;
    private System.Windows.Forms.Timer collapseTimer;
    private TextBox txtUsername;
    private TextBox txtPassword;
    private Button btnLoadVpn;
    private Button btnSaveVpn;
    private Button btnLoadLorveTroConfig;
    private Button btnLoadOvpnFiles;
    private DataGridView dgvSites;
    private Button btnXmlToolsSource;
    private Button btnXmlToolsLoad;
    private Button btnXmlToolsSave;
    private Button btnXmlToolsMerge;
    private TextBox txtSourceXml;
    private TextBox tbLogoFile;
    private ComboBox cbTimezone;
    private ListBox lbMergeFiles;
    private CheckBox chkRunOnConsoleStart;
    private CheckBox chkIncludeStars;
    private DataGridView dgvXmlToolsSites;
    private ImageList imgSeverity;
    private DataGridView dgvEpgDebugger;
    private ListView lvEpgMessages;
    private Button btnEpgValidate;
    private Button btnEpgCompare;
    private Button btnEpgExport;

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        toolTip = new ToolTip(components);
        tabControl1 = new TabControl();
        tabPage1 = new TabPage();
        splitContainer1 = new SplitContainer();
        tableLayoutPanel1 = new TableLayoutPanel();
        button2 = new Button();
        button1 = new Button();
        button5 = new Button();
        richTextBoxOutput = new RichTextBox();
        tabPage2 = new TabPage();
        splitContainer2 = new SplitContainer();
        tabPage3 = new TabPage();
        tableLayoutPanel2 = new TableLayoutPanel();
        tabPage4 = new TabPage();
        tableLayoutPanel3 = new TableLayoutPanel();
        tabPage5 = new TabPage();
        tabControl1.SuspendLayout();
        tabPage1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
        splitContainer1.Panel1.SuspendLayout();
        splitContainer1.Panel2.SuspendLayout();
        splitContainer1.SuspendLayout();
        tableLayoutPanel1.SuspendLayout();
        tabPage2.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer2).BeginInit();
        splitContainer2.SuspendLayout();
        tabPage3.SuspendLayout();
        tabPage4.SuspendLayout();
        SuspendLayout();
        // 
        // tabControl1
        // 
        tabControl1.Appearance = TabAppearance.FlatButtons;
        tabControl1.Controls.Add(tabPage1);
        tabControl1.Controls.Add(tabPage2);
        tabControl1.Controls.Add(tabPage3);
        tabControl1.Controls.Add(tabPage4);
        tabControl1.Controls.Add(tabPage5);
        tabControl1.Dock = DockStyle.Fill;
        tabControl1.ItemSize = new Size(142, 29);
        tabControl1.Location = new Point(0, 0);
        tabControl1.Name = "tabControl1";
        tabControl1.SelectedIndex = 0;
        tabControl1.ShowToolTips = true;
        tabControl1.Size = new Size(1337, 522);
        tabControl1.SizeMode = TabSizeMode.Fixed;
        tabControl1.TabIndex = 0;
        tabControl1.SelectedIndexChanged += tabControl1_SelectedIndexChanged;
        // 
        // tabPage1
        // 
        tabPage1.BackColor = SystemColors.Control;
        tabPage1.BorderStyle = BorderStyle.Fixed3D;
        tabPage1.Controls.Add(splitContainer1);
        tabPage1.Location = new Point(4, 33);
        tabPage1.Name = "tabPage1";
        tabPage1.Padding = new Padding(3);
        tabPage1.Size = new Size(1329, 485);
        tabPage1.TabIndex = 0;
        tabPage1.Text = "WG++ Run";
        // 
        // splitContainer1
        // 
        splitContainer1.BorderStyle = BorderStyle.Fixed3D;
        splitContainer1.Dock = DockStyle.Fill;
        splitContainer1.Location = new Point(3, 3);
        splitContainer1.Name = "splitContainer1";
        splitContainer1.Orientation = Orientation.Horizontal;
        // 
        // splitContainer1.Panel1
        // 
        splitContainer1.Panel1.BackColor = Color.AntiqueWhite;
        splitContainer1.Panel1.Controls.Add(tableLayoutPanel1);
        splitContainer1.Panel1.Paint += splitContainer1_Panel1_Paint;
        // 
        // splitContainer1.Panel2
        // 
        splitContainer1.Panel2.Controls.Add(richTextBoxOutput);
        splitContainer1.Size = new Size(1319, 475);
        splitContainer1.SplitterDistance = 47;
        splitContainer1.TabIndex = 0;
        splitContainer1.SplitterMoved += splitContainer1_SplitterMoved;
        // 
        // tableLayoutPanel1
        // 
        tableLayoutPanel1.ColumnCount = 3;
        tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
        tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
        tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
        tableLayoutPanel1.Controls.Add(button2, 1, 0);
        tableLayoutPanel1.Controls.Add(button1, 0, 0);
        tableLayoutPanel1.Controls.Add(button5, 2, 0);
        tableLayoutPanel1.Dock = DockStyle.Fill;
        tableLayoutPanel1.Location = new Point(0, 0);
        tableLayoutPanel1.Name = "tableLayoutPanel1";
        tableLayoutPanel1.RowCount = 1;
        tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tableLayoutPanel1.Size = new Size(1315, 43);
        tableLayoutPanel1.TabIndex = 4;
        // 
        // button2
        // 
        button2.AutoSize = true;
        button2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button2.BackColor = Color.Tomato;
        button2.Dock = DockStyle.Fill;
        button2.FlatStyle = FlatStyle.Flat;
        button2.Location = new Point(441, 3);
        button2.Name = "button2";
        button2.Size = new Size(432, 37);
        button2.TabIndex = 3;
        button2.Text = "WG++ Stop";
        button2.UseVisualStyleBackColor = false;
        button2.Click += button2_Click;
        // 
        // button1
        // 
        button1.AutoSize = true;
        button1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button1.BackColor = Color.LimeGreen;
        button1.Dock = DockStyle.Fill;
        button1.FlatStyle = FlatStyle.Flat;
        button1.Location = new Point(3, 3);
        button1.Name = "button1";
        button1.Size = new Size(432, 37);
        button1.TabIndex = 2;
        button1.Text = "WG++ Start";
        button1.UseVisualStyleBackColor = false;
        button1.Click += button1_Click;
        // 
        // button5
        // 
        button5.AutoSize = true;
        button5.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button5.BackColor = Color.BurlyWood;
        button5.Dock = DockStyle.Fill;
        button5.FlatStyle = FlatStyle.Flat;
        button5.Location = new Point(879, 3);
        button5.Name = "button5";
        button5.Size = new Size(433, 37);
        button5.TabIndex = 4;
        button5.Text = "Exit";
        button5.UseVisualStyleBackColor = false;
        button5.Click += button5_Click;
        // 
        // richTextBoxOutput
        // 
        richTextBoxOutput.BackColor = SystemColors.WindowText;
        richTextBoxOutput.Dock = DockStyle.Fill;
        richTextBoxOutput.ForeColor = SystemColors.InactiveBorder;
        richTextBoxOutput.Location = new Point(0, 0);
        richTextBoxOutput.Name = "richTextBoxOutput";
        richTextBoxOutput.Size = new Size(1315, 420);
        richTextBoxOutput.TabIndex = 0;
        richTextBoxOutput.Text = "";
        richTextBoxOutput.TextChanged += richTextBox1_TextChanged;
        // 
        // tabPage2
        // 
        tabPage2.BorderStyle = BorderStyle.Fixed3D;
        tabPage2.Controls.Add(splitContainer2);
        tabPage2.Location = new Point(4, 33);
        tabPage2.Name = "tabPage2";
        tabPage2.Padding = new Padding(3);
        tabPage2.Size = new Size(1329, 485);
        tabPage2.TabIndex = 1;
        tabPage2.Text = "WG++ Config";
        // 
        // splitContainer2
        // 
        splitContainer2.Dock = DockStyle.Fill;
        splitContainer2.Location = new Point(3, 3);
        splitContainer2.Name = "splitContainer2";
        // 
        // splitContainer2.Panel2
        // 
        splitContainer2.Panel1.Paint += splitContainer2_Panel1_Paint;
        splitContainer2.Panel2.Paint += splitContainer2_Panel2_Paint;
        splitContainer2.Size = new Size(1319, 475);
        splitContainer2.SplitterDistance = 130;
        splitContainer2.TabIndex = 0;
        // 
        // tabPage3
        // 
        tabPage3.BackColor = SystemColors.ActiveCaptionText;
        tabPage3.BorderStyle = BorderStyle.Fixed3D;
        tabPage3.Controls.Add(tableLayoutPanel2);
        tabPage3.Location = new Point(4, 33);
        tabPage3.Name = "tabPage3";
        tabPage3.Size = new Size(1329, 485);
        tabPage3.TabIndex = 2;
        tabPage3.Text = "VPN Setup";
        // 
        // tableLayoutPanel2
        // 
        tableLayoutPanel2.BackColor = SystemColors.ButtonHighlight;
        tableLayoutPanel2.ColumnCount = 2;
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
        tableLayoutPanel2.Dock = DockStyle.Fill;
        tableLayoutPanel2.Location = new Point(0, 0);
        tableLayoutPanel2.Name = "tableLayoutPanel2";
        tableLayoutPanel2.RowCount = 5;
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel2.Size = new Size(1325, 481);
        tableLayoutPanel2.TabIndex = 0;
        tableLayoutPanel2.Paint += tableLayoutPanel2_Paint;
        // 
        // tabPage4
        // 
        tabPage4.BorderStyle = BorderStyle.Fixed3D;
        tabPage4.Controls.Add(tableLayoutPanel3);
        tabPage4.Location = new Point(4, 33);
        tabPage4.Name = "tabPage4";
        tabPage4.Size = new Size(1329, 485);
        tabPage4.TabIndex = 3;
        tabPage4.Text = "XML Tools";
        tabPage4.UseVisualStyleBackColor = true;
        // 
        // tableLayoutPanel3
        // 
        tableLayoutPanel3.ColumnCount = 2;
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tableLayoutPanel3.Dock = DockStyle.Fill;
        tableLayoutPanel3.Location = new Point(0, 0);
        tableLayoutPanel3.Name = "tableLayoutPanel3";
        tableLayoutPanel3.RowCount = 2;
        tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tableLayoutPanel3.Size = new Size(1325, 481);
        tableLayoutPanel3.TabIndex = 0;
        // 
        // tabPage5
        // 
        tabPage5.BorderStyle = BorderStyle.Fixed3D;
        tabPage5.Location = new Point(4, 33);
        tabPage5.Name = "tabPage5";
        tabPage5.Size = new Size(1329, 485);
        tabPage5.TabIndex = 4;
        tabPage5.Text = "EPG Debugger";
        tabPage5.UseVisualStyleBackColor = true;
        // 
        // Form1
        // 
        AutoScaleDimensions = new SizeF(9F, 21F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1337, 522);
        Font = new Font("Segoe UI", 12F);
        Controls.Add(tabControl1);
        Name = "Form1";
        Text = "WG++ Interface";
        Load += Form1_Load;
        tabControl1.ResumeLayout(false);
        tabPage1.ResumeLayout(false);
        splitContainer1.Panel1.ResumeLayout(false);
        splitContainer1.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
        splitContainer1.ResumeLayout(false);
        tableLayoutPanel1.ResumeLayout(false);
        tableLayoutPanel1.PerformLayout();
        tabPage2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer2).EndInit();
        splitContainer2.ResumeLayout(false);
        tabPage3.ResumeLayout(false);
        tabPage4.ResumeLayout(false);
        ResumeLayout(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
