namespace Telbevan.Core;

/// <summary>Sentence for the onboarding try, with its corrected form.</summary>
public sealed class TrySample
{
    public string Text { get; }
    public string Fixed { get; }

    /// <summary>
    /// The constructor is private, so En and Nl are the only samples.
    /// </summary>
    TrySample(string text, string fixedText)
    {
        Text = text;
        Fixed = fixedText;
    }

    /// <summary>
    /// The sentence carries several errors at once. Fixed is kept beside it as the expected
    /// corrected form.
    /// </summary>
    public static readonly TrySample En = new(
        "Thier going too send the report tomorow, but they dont no wich version is final.",
        "They're going to send the report tomorrow, but they don't know which version is final.");

    public static readonly TrySample Nl = new(
        "Ik heb gisteren de offerte gestuurd, maar ik weet niet of hij hem al heeft ontvangt.",
        "Ik heb gisteren de offerte gestuurd, maar ik weet niet of hij hem al heeft ontvangen.");
}
