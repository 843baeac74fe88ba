/*
 * Gathers an employee profile and an optional department letter form, validates them, and persists
 * them through ProfileStore. The constructor pre-fills the fields from store.Current and describes
 * any saved form. Picking or removing a form only records the choice, and nothing is written until
 * OnSave. OnSave saves the profile first, then the form change, and closes the dialog only if
 * every step succeeds.
 */
using Microsoft.Win32;
using Obrovex.Core.Profile;
using Obrovex.Tools;
using System.IO;
using System.Windows;

namespace Obrovex.App;

/// <summary>
/// نافذة معلومات الموظف — تطلع أول مرة وتنداس تخلي البيانات بكل الدوام:
/// الاسم، المنصب، أي قطاع (مدني/صحي/عسكري)، الوزارة والرتبة.
/// إذا الموظف ما عنده فورما رسمية خاصة بيه يقدر يدزّ فورما الدائرة
/// وسند يعتمد ترويسة واحدة ومشابهة لها بكل الردود.
/// </summary>
public partial class ProfileWindow : Window
{
    private readonly ProfileStore _store;
    /// <summary>
    /// Pending form choices that OnSave applies. Picking a form clears _removeForm and removing
    /// clears _pickedForm, so at most one of them is active.
    /// </summary>
    private string? _pickedForm;
    private bool _removeForm;

    public ProfileWindow(ProfileStore store)
    {
        InitializeComponent();
        _store = store;

        if (store.Current is { } profile)
        {
            FullNameBox.Text = profile.FullName;
            JobTitleBox.Text = profile.JobTitle;
            RankBox.Text = profile.Rank ?? "";
            MinistryBox.Text = profile.Ministry;
            DirectorateBox.Text = profile.Directorate ?? "";
            UnitBox.Text = profile.Unit ?? "";
            MilitaryOption.IsChecked = profile.Sector == Sector.Military;
            HealthOption.IsChecked = profile.Sector == Sector.Health;
            CivilOption.IsChecked = profile.Sector == Sector.Civil;
        }

        // فورما محفوظة من قبل: بيّن زيها لكي ما يضطر يدزّها كل مرة
        if (store.HasForm)
            ShowForm(LetterForms.Check(store.FormPath));

        Loaded += (_, _) => FullNameBox.Focus();
    }

    private void OnPickForm(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "اختار فورما الدائرة",
            Filter = "ملف وورد (*.docx)|*.docx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        // ShowDialog returns a nullable bool. Cancelling or closing the dialog leaves the earlier
        // choice untouched.
        if (dialog.ShowDialog(this) != true) return;

        var check = LetterForms.Check(dialog.FileName);
        // An unusable file is rejected with the checker's message, and any previously picked form
        // is kept.
        if (!check.Usable)
        {
            ShowError(check.Message);
            return;
        }
        _pickedForm = dialog.FileName;
        _removeForm = false;
        ShowForm(check, Path.GetFileName(dialog.FileName));
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnRemoveForm(object sender, RoutedEventArgs e)
    {
        _pickedForm = null;
        _removeForm = true;
        RemoveFormButton.Visibility = Visibility.Collapsed;
        FormStatus.Text = "ما رافع فورما: أستعمل القالب الرسمي العام.";
    }

    /// <summary>يعرض حالة الفورما: شنو كلقت سند منها (أو شنو المطلوب إذا ما يصلح).</summary>
    private void ShowForm(LetterForms.FormCheck check, string? fileName = null)
    {
        // A usable form gives a name plus the detected header, e.g. «a.docx». الترويسة اللي
        // لكيتها: … A saved form uses the generic label instead of a file name, and an unusable
        // form shows only the message.
        FormStatus.Text = (check.Usable ? (fileName is null ? "الفورما الحالية" : $"«{fileName}»") + ". " +
                                          $"الترويسة اللي لكيتها: {check.Message}"
                                        : check.Message);
        RemoveFormButton.Visibility = Visibility.Visible;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var fullName = FullNameBox.Text.Trim();
        var jobTitle = JobTitleBox.Text.Trim();
        var ministry = MinistryBox.Text.Trim();
        // With no option checked the sector falls back to Civil.
        var sector = MilitaryOption.IsChecked == true ? Sector.Military
                   : HealthOption.IsChecked == true ? Sector.Health : Sector.Civil;

        var profile = new EmployeeProfile(fullName, jobTitle, ministry, sector,
            Blank(RankBox.Text), Blank(DirectorateBox.Text), Blank(UnitBox.Text));

        // Validate returns an error text, or null when the profile is acceptable.
        if (profile.Validate() is { } error)
        {
            ShowError(error);
            return;
        }

        try
        {
            _store.Save(profile);
            // If the form step throws, the profile has already been saved.
            if (_pickedForm is not null) _store.SaveForm(_pickedForm);
            else if (_removeForm) _store.RemoveForm();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("ما كدرت أحفظ. إذا الفورما مفتوحة بالوورد سكّرها وجرّب مرة ثانية.");
            return;
        }
        // Setting DialogResult closes the window and reports success to the caller.
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Turns whitespace-only optional fields into null, so "  " becomes null and " x " becomes "x".
    /// </summary>
    private static string? Blank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
