using Launcher;
using Strings;

namespace IxriNexController;

/// <summary>
/// Modal dialog for editing the list of network audio receiver registration codes
/// uploaded to the Audio Gateway (empty list = the Gateway accepts every receiver).
/// The dialog works on its own copy of the list; the caller applies the result only on OK.
/// </summary>
public partial class RegistrationCodesForm : Form
{
    /// <summary>
    /// Working copy that holds trimmed, non-blank entries; Add and Replace keep it free of
    /// case-insensitive duplicates, but duplicates passed into the constructor are kept.
    /// </summary>
    private readonly List<string> codes;

    /// <summary>
    /// Gets the resulting list of registration codes (valid only when the dialog was accepted with OK).
    /// </summary>
    public IReadOnlyList<string> Codes
    {
        get
        {
            // Returns the live list, so the caller sees every edit made before Cancel as well;
            // read it only after OK.
            return codes;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RegistrationCodesForm"/> class.
    /// </summary>
    /// <param name="existingCodes">The codes currently uploaded to the Audio Gateway (possibly containing empty or duplicate entries).</param>
    public RegistrationCodesForm(IEnumerable<string> existingCodes)
    {
        // Drops null and whitespace entries and trims the rest, e.g. {" AB ", "", "ab"} becomes
        // {"AB", "ab"}; duplicates are not removed here.
        codes = existingCodes.Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code.Trim()).ToList();
        InitializeComponent();
        RefreshList(-1);
        UpdateButtons();
        ThemeApplier.Apply(this);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Applies the theme again once the native handle exists, since some settings only take
        // effect on a created handle.
        ThemeApplier.Apply(this);
    }

    /// <summary>
    /// Refills the codes list and keeps the given index selected (if valid).
    /// </summary>
    private void RefreshList(int selectIndex = -1)
    {
        lstCodes.BeginUpdate();
        lstCodes.Items.Clear();
        foreach (string code in codes)
        {
            lstCodes.Items.Add(code);
        }
        lstCodes.EndUpdate();
        // An index of -1 or one past the end leaves nothing selected, as with an empty list.
        if (selectIndex >= 0 && selectIndex < lstCodes.Items.Count)
        {
            lstCodes.SelectedIndex = selectIndex;
        }
    }

    /// <summary>
    /// Enables or disables the action buttons according to the current selection and the text box content.
    /// </summary>
    private void UpdateButtons()
    {
        bool hasSelection = lstCodes.SelectedIndex >= 0;
        bool hasText = !string.IsNullOrWhiteSpace(txtCode.Text);
        btnAdd.Enabled = hasText;                   // Add
        btnReplace.Enabled = hasSelection && hasText;       // Replace
        btnRemove.Enabled = hasSelection;  // Remove
    }

    private void ShowError(string message)
    {
        lblError.Text = message;
    }

    private void ClearError()
    {
        lblError.Text = string.Empty;
    }

    /// <summary>
    /// Finds the index of the code equal to the given one (case-insensitive, -1 if not found).
    /// </summary>
    private int FindCode(string code)
    {
        // OrdinalIgnoreCase compares without culture rules, so "abc" and "ABC" count as the same
        // code.
        return codes.FindIndex(existing => string.Equals(existing, code, StringComparison.OrdinalIgnoreCase));
    }

    private void lstCodes_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (lstCodes.SelectedIndex >= 0)
        {
            // Copying the selection into the text box sets up Replace; this also fires
            // TextChanged.
            txtCode.Text = codes[lstCodes.SelectedIndex];
        }
        ClearError();
        UpdateButtons();
    }

    private void txtCode_TextChanged(object sender, EventArgs e)
    {
        ClearError();
        UpdateButtons();
    }

    private void txtCode_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter triggers Add only when the button is enabled; the key is suppressed so it does not
        // beep or reach the dialog.
        if (e.KeyCode == Keys.Enter && btnAdd.Enabled)
        {
            btnAdd_Click(sender, EventArgs.Empty);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void btnAdd_Click(object sender, EventArgs e)
    {
        string code = txtCode.Text.Trim();
        if (code.Length == 0)
        {
            return;
        }
        if (FindCode(code) >= 0)
        {
            ShowError(StringTable.GetString568());
            return;
        }
        codes.Add(code);
        RefreshList(codes.Count - 1);
        txtCode.Clear();
        txtCode.Focus();
    }

    private void btnReplace_Click(object sender, EventArgs e)                 
    {
        int index = lstCodes.SelectedIndex;
        string code = txtCode.Text.Trim();
        if (index < 0 || code.Length == 0)
        {
            return;
        }
        int existingIndex = FindCode(code);
        // Finding the code at the selected index itself is allowed, so a code can be re-saved with
        // only its case changed.
        if (existingIndex >= 0 && existingIndex != index)
        {
            ShowError(StringTable.GetString568());
            return;
        }
        codes[index] = code;
        RefreshList(index);
    }

    private void btnRemove_Click(object sender, EventArgs e)
    {
        int index = lstCodes.SelectedIndex;
        if (index < 0)
        {
            return;
        }
        codes.RemoveAt(index);
        // Selects the item that moved into the removed slot, or the new last item; an empty list
        // gives -1 and nothing is selected.
        RefreshList(Math.Min(index, codes.Count - 1));
        if (lstCodes.SelectedIndex < 0)
        {
            txtCode.Clear();
        }
        UpdateButtons();
    }  

    private void btnOk_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.OK;
        Close();
    }
}
