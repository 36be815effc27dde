/*
 * Keeps one VM's unattended-setup answers and turns them into a Windows answer file. FromJson
 * reads saved answers, fills missing fields with defaults, and runs Check, which throws an
 * ArgumentException at the first value Windows would reject. ToJson writes the same keys back
 * without checking them. Make passes the fields to AnswerFile.Make, which puts each value through
 * Escape and places it in a fixed XML template.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Machines;

/// <summary> The answers we give Windows, so that it sets itself up with no one at the keys. Each
/// VM keeps its own. </summary>
internal sealed record MachineAnswers(
    string ComputerName, string User, string Password, string Locale, string TimeZone,
    bool Tools, bool Updates, IReadOnlyList<string> FirstSignIn)
{
    /// <summary>
    /// Each key matches the one FromJson reads, so saved answers load back unchanged.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["computerName"] = ComputerName,
        ["user"] = User,
        ["password"] = Password,
        ["locale"] = Locale,
        ["timeZone"] = TimeZone,
        ["tools"] = Tools,
        ["updates"] = Updates,
        ["firstSignIn"] = new JsonArray(FirstSignIn.Select(line => (JsonNode?)line).ToArray())
    };

    /// <summary> A VM's saved answers, or why it can't be read and checked. </summary>
    public static MachineAnswers FromJson(JsonObject json)
    {
        // The null case throws the same exception type as Check, so callers catch a single
        // ArgumentException for any bad answers.
        if (json is null) throw new ArgumentException("The VM's answers are missing.");
        // A missing string becomes "", which Check rejects for every field except the password. A
        // missing tools flag becomes false and a missing updates flag becomes true, the same as
        // AnswerFile.Make's defaults. Null entries in firstSignIn become "" and then fail Check's
        // non-empty rule.
        var answers = new MachineAnswers(
            (string?)json["computerName"] ?? "", (string?)json["user"] ?? "",
            (string?)json["password"] ?? "", (string?)json["locale"] ?? "",
            (string?)json["timeZone"] ?? "", (bool?)json["tools"] ?? false,
            (bool?)json["updates"] ?? true,
            (json["firstSignIn"] as JsonArray ?? [])
                .Select(line => (string?)line ?? "").ToList());
        // Check runs before the answers are returned, so FromJson only hands back answers that
        // passed it.
        answers.Check();
        return answers;
    }

    /// <summary> What Windows' computer name should be, built from the VM's name. </summary>
    public static string ComputerNameFor(string name)
    {
        // FormD splits accented letters into a base letter and a mark, and the filter drops the
        // mark. For example, "Café Build-2" becomes "CafeBuild-2". The 15-character cut comes
        // before trimming dashes, so "--a" yields "a".
        var sanitize = new string(name
            .Normalize(NormalizationForm.FormD)
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            .Take(15).ToArray()).Trim('-');
        // Check rejects an empty or all-digit name, so both fall back to a fixed name. For
        // example, "2024" and "---" both give "DRATAFEN-VM".
        return sanitize.Length > 0 && !sanitize.All(char.IsAsciiDigit) ? sanitize : "DRATAFEN-VM";
    }

    /// <summary> What's wrong with a user name Windows would accept. </summary>
    public static string? UserProblem(string user)
    {
        // Length comes first, so an empty name never reaches the later rules. In particular, All
        // on an empty string would be true.
        if (user.Length is > 20 or 0) return "A user name has 1 to 20 characters.";
        if (user.Any(c => char.IsControl(c) || "\"/\\[]:;|=,+*?<>@".Contains(c)))
            return "A user name can't have \" / \\ [ ] : ; | = , + * ? < > @ in it.";
        // For example, "bob." and ". ." are both refused, while "bob smith" is accepted.
        if (user.EndsWith('.') || user.All(c => c is ' ' or '.'))
            return "A user name can't end with a period, or be only periods and spaces.";
        // The comparison ignores case, so "guest" and "ADMINISTRATOR" are both refused.
        if (new[] { "Administrator", "Guest", "DefaultAccount", "WDAGUtilityAccount",
                    "defaultuser0", "System", "None" }
                .Contains(user, StringComparer.OrdinalIgnoreCase))
            return "Windows has an account named " + user + " already.";
        return null;
    }

    /// <summary> Windows rejects an answer file with a bad value in it, so check them first. </summary>
    private void Check()
    {
        // The helper names the failing field in its message, and the first failure stops the
        // check.
        void Require(bool good, string what)
        {
            if (!good) throw new ArgumentException("The VM's " + what + " isn't one Windows takes.");
        }
        // These are the same rules ComputerNameFor follows: 1 to 15 ASCII letters, digits or
        // dashes, and not all digits.
        Require(Regex.IsMatch(ComputerName, @"^[A-Za-z0-9-]{1,15}$") && !ComputerName.All(char.IsAsciiDigit), "computer name");
        if (UserProblem(User) is { } problem) throw new ArgumentException(problem);
        // An empty password passes. Only the length and control characters are checked.
        Require(Password.Length <= 127 && !Password.Any(char.IsControl), "password");
        // "en-US" and "zh-Hans-CN" match. A bare "en" does not, because at least one subtag is
        // required.
        Require(Regex.IsMatch(Locale, @"^[a-z]{2,3}(-[A-Za-z0-9]{2,8}){1,3}$"), "language");
        // The ID must be one that the machine running this code can find, not the VM.
        Require(TimeZone.Length is > 0 and <= 64 && TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out _), "time zone");
        // Banning control characters keeps each command on one line inside its CommandLine
        // element.
        Require(FirstSignIn.Count <= 16 && FirstSignIn.All(
            line => line.Length is > 0 and <= 4096 && !line.Any(char.IsControl)), "first sign-in commands");
    }

    /// <summary>
    /// The arguments follow AnswerFile.Make's parameter order, so tools and updates are not
    /// swapped.
    /// </summary>
    public string Make() => AnswerFile.Make(ComputerName, User, Password, Locale, TimeZone, FirstSignIn, Tools, Updates);
}

/// <summary> The answer file Windows reads to set itself up: no questions asked, just built. </summary>
internal static class AnswerFile
{
    /// <param name="firstSignIn"> Commands Windows runs, in order, at the user's first sign-in. </param>
    public static string Make(
        string computerName, string user, string password,
        string locale = "en-US", string timeZone = "UTC",
        IEnumerable<string>? firstSignIn = null, bool tools = false,
        bool updates = true)
    {
        // With updates off, Windows Update neither updates on its own nor brings drivers.
        var stopWindowsUpdate = updates ? "" : """

                <RunSynchronousCommand wcm:action="add"><Order>4</Order><Path>reg add HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU /v NoAutoUpdate /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand>
                <RunSynchronousCommand wcm:action="add"><Order>5</Order><Path>reg add HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate /v ExcludeWUDriversInQualityUpdate /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand>
        """;
        // DrataFen's Tools go at the front of the first sign-in.
        if (tools) firstSignIn = new[] { @"cmd.exe /c C:\Windows\Setup\DrataFenTools\install.cmd" }
            .Concat(firstSignIn ?? []).ToArray();
        // The component attributes use the host OS architecture: Arm64 gives arm64, and anything
        // else gives amd64.
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
        var components =
            $@"processorArchitecture=""{architecture}"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" ";
        // Order starts at 1 because the ping rule takes Order 1. The pre-increment gives the first
        // listed command 2, and with tools on that is install.cmd. For example, three commands get
        // 2, 3 and 4.
        var order = 1;
        // Select is lazy, but string.Concat enumerates it once, so order rises exactly once per
        // command.
        var commands = string.Concat((firstSignIn ?? []).Select(line => $"""

                <SynchronousCommand wcm:action="add">
                  <Order>{++order}</Order>
                  <CommandLine>{Escape(line)}</CommandLine>
                </SynchronousCommand>
        """));

        // The specialize pass sets the name and time zone and runs registry and power commands
        // 1–3, plus 4–5 when updates are off. The oobeSystem pass sets all four locale fields,
        // hides the setup pages and creates the account as an administrator. That pass also signs
        // the account in automatically up to three times and runs the first-sign-in commands in
        // Order.
        return $"""
        <?xml version="1.0" encoding="utf-8"?>
        <unattend xmlns="urn:schemas-microsoft-com:unattend">
          <settings pass="specialize">
            <component name="Microsoft-Windows-Shell-Setup" {components}>
              <ComputerName>{Escape(computerName)}</ComputerName>
              <TimeZone>{Escape(timeZone)}</TimeZone>
            </component>
            <component name="Microsoft-Windows-Deployment" {components}>
              <RunSynchronous>
                <RunSynchronousCommand wcm:action="add"><Order>1</Order><Path>reg add HKLM\SYSTEM\CurrentControlSet\Control\BitLocker /v PreventDeviceEncryption /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand>
                <RunSynchronousCommand wcm:action="add"><Order>2</Order><Path>reg add HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE /v BypassNRO /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand>
                <RunSynchronousCommand wcm:action="add"><Order>3</Order><Path>powercfg /hibernate off</Path></RunSynchronousCommand>{stopWindowsUpdate}
              </RunSynchronous>
            </component>
          </settings>
          <settings pass="oobeSystem">
            <component name="Microsoft-Windows-International-Core" {components}>
              <InputLocale>{Escape(locale)}</InputLocale>
              <SystemLocale>{Escape(locale)}</SystemLocale>
              <UILanguage>{Escape(locale)}</UILanguage>
              <UserLocale>{Escape(locale)}</UserLocale>
            </component>
            <component name="Microsoft-Windows-Shell-Setup" {components}>
              <TimeZone>{Escape(timeZone)}</TimeZone>
              <OOBE>
                <HideEULAPage>true</HideEULAPage>
                <HideOEMRegistrationScreen>true</HideOEMRegistrationScreen>
                <HideOnlineAccountScreens>true</HideOnlineAccountScreens>
                <HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE>
                <ProtectYourPC>3</ProtectYourPC>
              </OOBE>
              <UserAccounts>
                <LocalAccounts>
                  <LocalAccount wcm:action="add">
                    <Name>{Escape(user)}</Name>
                    <Group>Administrators</Group>
                    <Password><Value>{Escape(password)}</Value><PlainText>true</PlainText></Password>
                  </LocalAccount>
                </LocalAccounts>
              </UserAccounts>
              <AutoLogon>
                <Enabled>true</Enabled>
                <Username>{Escape(user)}</Username>
                <Password><Value>{Escape(password)}</Value><PlainText>true</PlainText></Password>
                <LogonCount>3</LogonCount>
              </AutoLogon>
              <FirstLogonCommands>
                <SynchronousCommand wcm:action="add">
                  <Order>1</Order>
                  <CommandLine>netsh advfirewall firewall add rule name="DrataFen ping" protocol=icmpv4:8,any dir=in action=allow</CommandLine>
                  <Description>Answers DrataFen's ping, so it sees Windows is up, until DrataFen Tools say so</Description>
                </SynchronousCommand>{commands}
              </FirstLogonCommands>
            </component>
          </settings>
        </unattend>
        """;
    }

    /// <summary>
    /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into XML entities. This means a
    /// password such as a&amp;b&lt;c cannot break the file's structure.
    /// </summary>
    internal static string Escape(string text) => System.Security.SecurityElement.Escape(text);
}
