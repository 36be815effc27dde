namespace DrataFen.Source.Service;

/// <summary>
/// The passwords of the user's computers, kept in the credential store under each computer's id.
/// </summary>
public static class ComputerPasswords
{
    private static string Target(Guid computer) => $"DrataFen/Computer/{computer:D}";

    public static void Save(Guid computer, string account, string password) =>
        Credentials.Save(Target(computer), account, password, "The password DrataFen signs in to this computer with.");

    public static string? Load(Guid computer) => Credentials.Load(Target(computer))?.Password;

    public static bool Has(Guid computer) => Load(computer) is not null;

    public static void Delete(Guid computer) => Credentials.Delete(Target(computer));
}
