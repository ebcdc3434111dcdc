using Strings;

namespace IxriNexController;

partial class RegistrationCodesForm
{
    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.Label lblCodesHint;
    private System.Windows.Forms.ListBox lstCodes;
    private System.Windows.Forms.Label lblCode;
    private System.Windows.Forms.TextBox txtCode;
    private System.Windows.Forms.Label lblError;
    private System.Windows.Forms.Button btnAdd;
    private System.Windows.Forms.Button btnReplace;
    private System.Windows.Forms.Button btnRemove;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.Button btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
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
        this.lblCodesHint = new System.Windows.Forms.Label();
        this.lstCodes = new System.Windows.Forms.ListBox();
        this.lblCode = new System.Windows.Forms.Label();
        this.txtCode = new System.Windows.Forms.TextBox();
        this.lblError = new System.Windows.Forms.Label();
        this.btnAdd = new System.Windows.Forms.Button();
        this.btnReplace = new System.Windows.Forms.Button();
        this.btnRemove = new System.Windows.Forms.Button();
        this.btnOk = new System.Windows.Forms.Button();
        this.btnCancel = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // lblCodesHint
        // 
        this.lblCodesHint.AutoSize = true;
        this.lblCodesHint.Location = new System.Drawing.Point(12, 9);
        this.lblCodesHint.Name = StringTable.GetString569();
        this.lblCodesHint.Size = new System.Drawing.Size(152, 15);
        this.lblCodesHint.TabIndex = 0;
        this.lblCodesHint.Text = StringTable.GetString570();
        // 
        // lstCodes
        // 
        this.lstCodes.IntegralHeight = false;
        this.lstCodes.ItemHeight = 15;
        this.lstCodes.Location = new System.Drawing.Point(12, 27);
        this.lstCodes.Name = StringTable.GetString571();
        this.lstCodes.Size = new System.Drawing.Size(460, 130);
        this.lstCodes.TabIndex = 1;
        this.lstCodes.SelectedIndexChanged += new System.EventHandler(this.lstCodes_SelectedIndexChanged);
        // 
        // lblCode
        // 
        this.lblCode.AutoSize = true;
        this.lblCode.Location = new System.Drawing.Point(12, 168);
        this.lblCode.Name = StringTable.GetString572();
        this.lblCode.Size = new System.Drawing.Size(38, 15);
        this.lblCode.TabIndex = 2;
        this.lblCode.Text = StringTable.GetString573();
        // 
        // txtCode
        // 
        this.txtCode.Location = new System.Drawing.Point(12, 186);
        this.txtCode.Name = StringTable.GetString574();
        this.txtCode.Size = new System.Drawing.Size(460, 23);
        this.txtCode.TabIndex = 3;
        this.txtCode.TextChanged += new System.EventHandler(this.txtCode_TextChanged);
        this.txtCode.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCode_KeyDown);
        // 
        // lblError
        // 
        this.lblError.AutoSize = true;
        this.lblError.ForeColor = System.Drawing.Color.Firebrick;
        this.lblError.Location = new System.Drawing.Point(12, 214);
        this.lblError.Name = StringTable.GetString575();
        this.lblError.Size = new System.Drawing.Size(0, 15);
        this.lblError.TabIndex = 4;
        // 
        // btnAdd
        // 
        this.btnAdd.Location = new System.Drawing.Point(12, 238);
        this.btnAdd.Name = StringTable.GetString576();
        this.btnAdd.Size = new System.Drawing.Size(75, 27);
        this.btnAdd.TabIndex = 5;
        this.btnAdd.Text = StringTable.GetString577();
        this.btnAdd.UseVisualStyleBackColor = true;
        this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
        // 
        // btnReplace
        // 
        this.btnReplace.Location = new System.Drawing.Point(93, 238);
        this.btnReplace.Name = StringTable.GetString578();
        this.btnReplace.Size = new System.Drawing.Size(75, 27);
        this.btnReplace.TabIndex = 6;
        this.btnReplace.Text = StringTable.GetString579();
        this.btnReplace.UseVisualStyleBackColor = true;
        this.btnReplace.Click += new System.EventHandler(this.btnReplace_Click);
        // 
        // btnRemove
        // 
        this.btnRemove.Location = new System.Drawing.Point(174, 238);
        this.btnRemove.Name = StringTable.GetString580();
        this.btnRemove.Size = new System.Drawing.Size(75, 27);
        this.btnRemove.TabIndex = 7;
        this.btnRemove.Text = StringTable.GetString581();
        this.btnRemove.UseVisualStyleBackColor = true;
        this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
        // 
        // btnOk
        // 
        this.btnOk.Location = new System.Drawing.Point(316, 284);
        this.btnOk.Name = StringTable.GetString532();
        this.btnOk.Size = new System.Drawing.Size(75, 27);
        this.btnOk.TabIndex = 8;
        this.btnOk.Text = StringTable.GetString533();
        this.btnOk.UseVisualStyleBackColor = true;
        this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
        // 
        // btnCancel
        // 
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(397, 284);
        this.btnCancel.Name = StringTable.GetString534();
        this.btnCancel.Size = new System.Drawing.Size(75, 27);
        this.btnCancel.TabIndex = 9;
        this.btnCancel.Text = StringTable.GetString535();
        this.btnCancel.UseVisualStyleBackColor = true;
        // 
        // RegistrationCodesForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(484, 323);
        this.Controls.Add(this.lblCodesHint);
        this.Controls.Add(this.lstCodes);
        this.Controls.Add(this.lblCode);
        this.Controls.Add(this.txtCode);
        this.Controls.Add(this.lblError);
        this.Controls.Add(this.btnAdd);
        this.Controls.Add(this.btnReplace);
        this.Controls.Add(this.btnRemove);
        this.Controls.Add(this.btnOk);
        this.Controls.Add(this.btnCancel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = StringTable.GetString582();
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = StringTable.GetString583();
        this.TopMost = true;
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
