using System.Text.Json;

namespace Obrovex.Core.Profile;

/// <summary>
/// Where the profile and the organization form live.
///
/// The form is stored once and read on every letter, so the employee never
/// moves files around.
/// </summary>
public sealed class ProfileStore
{
    private readonly string _profilePath;

    public ProfileStore(string folder)
    {
        // Created up front because Save and SaveForm write into it without creating it.
        Directory.CreateDirectory(folder);
        _profilePath = Path.Combine(folder, "profile.json");
        FormPath = Path.Combine(folder, "form.docx");
        // Current stays null when there is no file or the JSON is corrupt. Only JsonException is
        // absorbed; other read errors reach the caller.
        Current = Load(_profilePath);
    }

    public EmployeeProfile? Current { get; private set; }

    /// <summary>Where the organization form lives.</summary>
    public string FormPath { get; }

    public bool HasForm => File.Exists(FormPath);

    public void Save(EmployeeProfile profile)
    {
        // Validation runs before any write, so an incomplete profile never reaches the file or
        // Current.
        var problem = profile.Validate();
        if (problem is not null) throw new ArgumentException(problem);

        File.WriteAllText(_profilePath, JsonSerializer.Serialize(profile, Options));
        // Current changes only after the file write succeeds. A failed write keeps the old
        // profile.
        Current = profile;
    }

    /// <summary>
    /// Any earlier form is replaced.
    /// </summary>
    public void SaveForm(string source) => File.Copy(source, FormPath, overwrite: true);

    public void RemoveForm()
    {
        if (HasForm) File.Delete(FormPath);
    }

    private static EmployeeProfile? Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<EmployeeProfile>(File.ReadAllText(path))
                : null;
        }
        catch (JsonException)
        {
            // A corrupt file must not stop the app from opening; the
            // employee just fills the sheet again and saves it.
            return null;
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };
}
