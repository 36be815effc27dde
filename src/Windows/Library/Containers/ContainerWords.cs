using DrataFen.Source.Containers;

namespace DrataFen.Source.Windows.Library.Containers;

// The words the container pane puts to what a container is doing and to its times.
internal static class ContainerWords
{
    public static string Busy(ContainersStore.Busy busy) => Locale.Localized(busy switch
    {
        ContainersStore.Busy.Starting => "ContainerBusyStarting",
        ContainersStore.Busy.Stopping => "ContainerBusyStopping",
        ContainersStore.Busy.Restarting => "ContainerBusyRestarting",
        _ => "ContainerBusyRemoving",
    });

    // How long since a time, in the engine's steps: "5 seconds", "About a minute", "3 hours",
    // "2 days". A time still to come reads "Less than a second".
    public static string Duration(DateTime since)
    {
        var seconds = (long)(DateTime.UtcNow - since.ToUniversalTime()).TotalSeconds;
        return seconds switch
        {
            < 1 => Locale.Localized("ContainerLessThanASecond"),
            1 => Locale.Localized("ContainerOneSecond"),
            < 60 => string.Format(Locale.Localized("ContainerSeconds"), seconds),
            < 120 => Locale.Localized("ContainerAboutAMinute"),
            < 3600 => string.Format(Locale.Localized("ContainerMinutes"), seconds / 60),
            < 7200 => Locale.Localized("ContainerAboutAnHour"),
            < 86400 => string.Format(Locale.Localized("ContainerHours"), seconds / 3600),
            _ => string.Format(Locale.Localized("ContainerDays"), seconds / 86400),
        };
    }

    public static string Ago(DateTime date) => string.Format(Locale.Localized("ContainerAgo"), Duration(date));

    // The state as a word, where the pane has no time to go with it.
    public static string State(ContainersStore.Container container) => Locale.Localized(container.State switch
    {
        ContainersStore.ContainerState.Running => "ContainerStateRunning",
        ContainersStore.ContainerState.Paused => "ContainerStatePaused",
        ContainersStore.ContainerState.Restarting => "ContainerStateRestarting",
        ContainersStore.ContainerState.Removing => "ContainerStateRemoving",
        ContainersStore.ContainerState.Exited => "ContainerStateExited",
        ContainersStore.ContainerState.Dead => "ContainerStateDead",
        _ => "ContainerStateCreated",
    });
}
