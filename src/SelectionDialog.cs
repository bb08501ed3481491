/*
 * Borderless dialog with a title and up to nine drop-down lists that all offer the same options.
 * The constructor shows the first count lists, preselects one option per list from the characters
 * of value, and hides the rest. After the dialog closes, GetSelectedIndices reads back the chosen
 * positions. OK and Cancel set the dialog result through their DialogResult properties, and the
 * form maps Enter and Escape to them.
 */
using System;
using System.Windows.Forms;

public sealed class SelectionDialog : Form
{
    /// <summary>
    /// Number of lists in use; it fixes the length of the array GetSelectedIndices returns.
    /// </summary>
    private int columnCount;
    //管理しているコンポーネント
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Panel outerPanel;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.ComboBox comboBox1;
    private System.Windows.Forms.Panel comboPanel;
    private System.Windows.Forms.ComboBox comboBox9;
    private System.Windows.Forms.ComboBox comboBox8;
    private System.Windows.Forms.ComboBox comboBox7;
    private System.Windows.Forms.ComboBox comboBox6;
    private System.Windows.Forms.ComboBox comboBox5;
    private System.Windows.Forms.ComboBox comboBox4;
    private System.Windows.Forms.ComboBox comboBox3;
    private System.Windows.Forms.ComboBox comboBox2;
    private string[] items = new string[0];

    public SelectionDialog(string title, string value, string[] options, int count)
    {
        InitializeComponent();
        this.titleLabel.Text = title;
        this.items = options;
        this.columnCount = count;
        this.okButton.Enabled = true;
        ComboBox[] boxes = new ComboBox[]
            {
                this.comboBox1, 
                this.comboBox2, 
                this.comboBox3, 
                this.comboBox4, 
                this.comboBox5, 
                this.comboBox6, 
                this.comboBox7, 
                this.comboBox8, 
                this.comboBox9, 
            };
        // Only nine lists exist, so at most nine are shown. Value must be non-null, because its
        // length is read for every visible list.
        for (int i = 0; i < boxes.Length; i++)
        {
            boxes[i].Items.Clear();
            if (i < count)
            {
                for (int j = 0; j < options.Length; j++)
                {
                    boxes[i].Items.Add(options[j]);
                }

                if (count == 1)
                {
                    boxes[i].SelectedItem = value;
                }
                // List i is preselected with the i-th character of value as a one-character item;
                // when value is shorter, the first option is selected.
                if (value.Length > i)
                {
                    boxes[i].SelectedItem = value.Substring(i, 1);
                }
                else
                {
                    boxes[i].SelectedIndex = 0;
                }
            }
            else
            {
                boxes[i].Visible = false;
            }
        }

        if (count == 1)
        {
            // A single list is widened to span the panel.
            boxes[0].Width = 520;
        }
        boxes[0].Focus();
    }

    private void OnOkClick(object sender, EventArgs e)
    {

    }

    public int[] GetSelectedIndices()
    {
        ComboBox[] boxes = new ComboBox[]
            {
                this.comboBox1, 
                this.comboBox2, 
                this.comboBox3, 
                this.comboBox4, 
                this.comboBox5, 
                this.comboBox6, 
                this.comboBox7, 
                this.comboBox8, 
                this.comboBox9, 
            };
        // An entry is -1 for a list with nothing selected, which is the ComboBox value for no
        // selection.
        int[] result = new int[this.columnCount];
        for (int i = 0; i < this.columnCount; i++)
        {
            result[i] = boxes[i].SelectedIndex;
        }
        return result;
    }
    /// <summary>
    /// 使用されているリソースに後処理を実行します。
    /// </summary>
    /// <param name="disposing">マネージドリソースが破棄される場合 true、破棄されない場合は false です。</param>
    protected override void Dispose(bool disposing)
    {
    // Frees the component container, if one exists, only when called from Dispose rather than from
    // a finalizer.
    if( disposing )
     {
    if(( this.components!= null))
     {
      this.components.Dispose();
      }
      }
    base.Dispose(disposing);
    }


    /// <summary>
    /// デザイナ サポートに必要なメソッドです。
    /// このメソッドの内容をコード エディタで変更しないでください。
    /// </summary>
    private void InitializeComponent()
    {
        this.outerPanel = new System.Windows.Forms.Panel();
        this.comboPanel = new System.Windows.Forms.Panel();
        this.comboBox2 = new System.Windows.Forms.ComboBox();
        this.comboBox9 = new System.Windows.Forms.ComboBox();
        this.comboBox1 = new System.Windows.Forms.ComboBox();
        this.comboBox8 = new System.Windows.Forms.ComboBox();
        this.comboBox3 = new System.Windows.Forms.ComboBox();
        this.comboBox7 = new System.Windows.Forms.ComboBox();
        this.comboBox4 = new System.Windows.Forms.ComboBox();
        this.comboBox6 = new System.Windows.Forms.ComboBox();
        this.comboBox5 = new System.Windows.Forms.ComboBox();
        this.cancelButton = new System.Windows.Forms.Button();
        this.okButton = new System.Windows.Forms.Button();
        this.titleLabel = new System.Windows.Forms.Label();
        this.outerPanel.SuspendLayout();
        this.comboPanel.SuspendLayout();
        this.SuspendLayout();
        this.outerPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right));
        this.outerPanel.BackColor = System.Drawing.Color.Black;
        this.outerPanel.Controls.Add(this.comboPanel);
        this.outerPanel.Controls.Add(this.cancelButton);
        this.outerPanel.Controls.Add(this.okButton);
        this.outerPanel.Controls.Add(this.titleLabel);
        this.outerPanel.ForeColor = System.Drawing.Color.Red;
        this.outerPanel.Location = new System.Drawing.Point(12, 12);
        this.outerPanel.Name = ResourceStringTable.LoadString(-800777159);
        this.outerPanel.Size = new System.Drawing.Size(626, 188);
        this.outerPanel.TabIndex = 1;
        this.comboPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.comboPanel.Controls.Add(this.comboBox2);
        this.comboPanel.Controls.Add(this.comboBox9);
        this.comboPanel.Controls.Add(this.comboBox1);
        this.comboPanel.Controls.Add(this.comboBox8);
        this.comboPanel.Controls.Add(this.comboBox3);
        this.comboPanel.Controls.Add(this.comboBox7);
        this.comboPanel.Controls.Add(this.comboBox4);
        this.comboPanel.Controls.Add(this.comboBox6);
        this.comboPanel.Controls.Add(this.comboBox5);
        this.comboPanel.Location = new System.Drawing.Point(30, 55);
        this.comboPanel.Name = ResourceStringTable.LoadString(-800777162);
        this.comboPanel.Size = new System.Drawing.Size(564, 50);
        this.comboPanel.TabIndex = 0;
        this.comboBox2.BackColor = System.Drawing.Color.White;
        this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox2.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox2.ForeColor = System.Drawing.Color.Green;
        this.comboBox2.FormattingEnabled = true;
        this.comboBox2.Location = new System.Drawing.Point(68, 8);
        this.comboBox2.Name = ResourceStringTable.LoadString(-800777149);
        this.comboBox2.Size = new System.Drawing.Size(55, 32);
        this.comboBox2.TabIndex = 1;
        this.comboBox9.BackColor = System.Drawing.Color.White;
        this.comboBox9.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox9.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox9.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox9.ForeColor = System.Drawing.Color.Green;
        this.comboBox9.FormattingEnabled = true;
        this.comboBox9.Location = new System.Drawing.Point(495, 8);
        this.comboBox9.Name = ResourceStringTable.LoadString(-800777135);
        this.comboBox9.Size = new System.Drawing.Size(55, 32);
        this.comboBox9.TabIndex = 8;
        this.comboBox1.BackColor = System.Drawing.Color.White;
        this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox1.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox1.ForeColor = System.Drawing.Color.Green;
        this.comboBox1.FormattingEnabled = true;
        this.comboBox1.Location = new System.Drawing.Point(7, 8);
        this.comboBox1.Name = ResourceStringTable.LoadString(-800777105);
        this.comboBox1.Size = new System.Drawing.Size(55, 32);
        this.comboBox1.TabIndex = 0;
        this.comboBox8.BackColor = System.Drawing.Color.White;
        this.comboBox8.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox8.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox8.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox8.ForeColor = System.Drawing.Color.Green;
        this.comboBox8.FormattingEnabled = true;
        this.comboBox8.Location = new System.Drawing.Point(434, 8);
        this.comboBox8.Name = ResourceStringTable.LoadString(-800777091);
        this.comboBox8.Size = new System.Drawing.Size(55, 32);
        this.comboBox8.TabIndex = 7;
        this.comboBox3.BackColor = System.Drawing.Color.White;
        this.comboBox3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox3.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox3.ForeColor = System.Drawing.Color.Green;
        this.comboBox3.FormattingEnabled = true;
        this.comboBox3.Location = new System.Drawing.Point(129, 8);
        this.comboBox3.Name = ResourceStringTable.LoadString(-800776821);
        this.comboBox3.Size = new System.Drawing.Size(55, 32);
        this.comboBox3.TabIndex = 2;
        this.comboBox7.BackColor = System.Drawing.Color.White;
        this.comboBox7.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox7.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox7.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox7.ForeColor = System.Drawing.Color.Green;
        this.comboBox7.FormattingEnabled = true;
        this.comboBox7.Location = new System.Drawing.Point(373, 8);
        this.comboBox7.Name = ResourceStringTable.LoadString(-800776807);
        this.comboBox7.Size = new System.Drawing.Size(55, 32);
        this.comboBox7.TabIndex = 6;
        this.comboBox4.BackColor = System.Drawing.Color.White;
        this.comboBox4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox4.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox4.ForeColor = System.Drawing.Color.Green;
        this.comboBox4.FormattingEnabled = true;
        this.comboBox4.Location = new System.Drawing.Point(190, 8);
        this.comboBox4.Name = ResourceStringTable.LoadString(-800776809);
        this.comboBox4.Size = new System.Drawing.Size(55, 32);
        this.comboBox4.TabIndex = 3;
        this.comboBox6.BackColor = System.Drawing.Color.White;
        this.comboBox6.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox6.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox6.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox6.ForeColor = System.Drawing.Color.Green;
        this.comboBox6.FormattingEnabled = true;
        this.comboBox6.Location = new System.Drawing.Point(312, 8);
        this.comboBox6.Name = ResourceStringTable.LoadString(-800776795);
        this.comboBox6.Size = new System.Drawing.Size(55, 32);
        this.comboBox6.TabIndex = 5;
        this.comboBox5.BackColor = System.Drawing.Color.White;
        this.comboBox5.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.comboBox5.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.comboBox5.ForeColor = System.Drawing.Color.Green;
        this.comboBox5.FormattingEnabled = true;
        this.comboBox5.Location = new System.Drawing.Point(251, 8);
        this.comboBox5.Name = ResourceStringTable.LoadString(-800776781);
        this.comboBox5.Size = new System.Drawing.Size(55, 32);
        this.comboBox5.TabIndex = 4;
        this.cancelButton.BackColor = System.Drawing.Color.Red;
        this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.cancelButton.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.cancelButton.ForeColor = System.Drawing.Color.White;
        this.cancelButton.Location = new System.Drawing.Point(138, 131);
        this.cancelButton.Name = ResourceStringTable.LoadString(-800776767);
        this.cancelButton.Size = new System.Drawing.Size(170, 31);
        this.cancelButton.TabIndex = 2;
        this.cancelButton.Tag = ResourceStringTable.LoadString(-800776748);
        this.cancelButton.Text = ResourceStringTable.LoadString(-800776721);
        this.cancelButton.UseVisualStyleBackColor = false;
        this.okButton.BackColor = System.Drawing.Color.Green;
        this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.okButton.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.okButton.ForeColor = System.Drawing.Color.White;
        this.okButton.Location = new System.Drawing.Point(314, 131);
        this.okButton.Name = ResourceStringTable.LoadString(-800776708);
        this.okButton.Size = new System.Drawing.Size(170, 31);
        this.okButton.TabIndex = 1;
        this.okButton.Tag = ResourceStringTable.LoadString(-800776949);
        this.okButton.Text = ResourceStringTable.LoadString(-800777995);
        this.okButton.UseVisualStyleBackColor = false;
        this.okButton.Click += new System.EventHandler(this.OnOkClick);
        this.titleLabel.AutoSize = true;
        this.titleLabel.Font = new System.Drawing.Font(ResourceStringTable.LoadString(-800756359), 16.2F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.titleLabel.Location = new System.Drawing.Point(27, 16);
        this.titleLabel.Name = ResourceStringTable.LoadString(-800776954);
        this.titleLabel.Size = new System.Drawing.Size(226, 33);
        this.titleLabel.TabIndex = 0;
        this.titleLabel.Text = ResourceStringTable.LoadString(-800776920);
        this.AcceptButton = this.okButton;
        this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.Red;
        this.CancelButton = this.cancelButton;
        this.ClientSize = new System.Drawing.Size(650, 212);
        this.Controls.Add(this.outerPanel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = ResourceStringTable.LoadString(-800776899);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = ResourceStringTable.LoadString(-800776899);
        this.outerPanel.ResumeLayout(false);
        this.outerPanel.PerformLayout();
        this.comboPanel.ResumeLayout(false);
        this.ResumeLayout(false);
    }
}
