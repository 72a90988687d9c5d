namespace TelreRen.Setup.Installation;

// One step setup performs and its progress page reports. Operational detail
// stays in the result, so the screen wording is separate.
internal sealed record SetupStep(string Id, string TextKey, Func<CancellationToken, Task<StepOutcome>> Run);

// What a step decided, and what the screen is to say happened afterwards.
internal sealed record StepOutcome(StepStatus Status, string? Detail = null)
{
    public static StepOutcome Done(string? detail = null) => new(StepStatus.Done, detail);
    public static StepOutcome Warn(string detail) => new(StepStatus.Warning, detail);
    public static StepOutcome Fail(string detail) => new(StepStatus.Failed, detail);
    public static StepOutcome Skip(string detail) => new(StepStatus.Skipped, detail);
}
