using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library.Machines;

// The account Windows in a VM signs in to, kept in the credential store under the VM's id.
internal static class MachineAccount
{
    /// <summary>
    /// The id is formatted as D, hyphens and no braces, so Save, Load and Delete all use the same
    /// target.
    /// </summary>
    private static string Target(Guid machine) => $"DrataFen/VM/{machine:D}";

    public static void Save(Guid machine, string user, string password) =>
        Credentials.Save(Target(machine), user, password, "The account Windows in this DrataFen VM signs in to.");

    public static (string User, string Password)? Load(Guid machine)
    {
        var found = Credentials.Load(Target(machine));
        // Only the user and password are passed on from what the credential store returns.
        return found is null ? null : (found.Value.Item1, found.Value.Item2);
    }

    public static void Delete(Guid machine) => Credentials.Delete(Target(machine));
}
