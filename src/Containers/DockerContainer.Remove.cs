using System.IO;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerContainer
{
    /// <summary>
    /// Removes the container: its process (when forced), its files in the VM and on the host, its
    /// log, and with <paramref name="volumes"/> its anonymous volumes that no other container uses.
    /// </summary>
    public void Remove(bool force, bool volumes)
    {
        lock (Condition)
        {
            if (isRemoved)
                throw new ContainerError("No such container: " + Id, 404);
            if (removalClaimed)
                throw new ContainerError("removal of container " + Id + " is already in progress", 409);
            if (!force && (state is State.Running or State.Paused or State.Restarting || starting))
                throw new ContainerError($"cannot remove container \"/{Name}\": container is running: stop the container before removing or force remove", 409);
            // Claimed first, so a restart or a second removal can't begin while this one runs.
            removalClaimed = true;
        }
        try
        {
            if (force)
                Stop(0, "KILL");
        }
        catch
        {
            lock (Condition) removalClaimed = false;
            throw;
        }
        lock (Condition)
        {
            state = State.Removing;
            Monitor.PulseAll(Condition);
        }
        Health.Stop();
        Engine.Fabric.Release(Id);
        Engine.Agent.RemoveInVm(Folder, $"crun delete -f {Id} 2>/dev/null; umount {Quote(Rootfs)} 2>/dev/null; rm -rf {Quote(Folder)}");
        try { Directory.Delete(Bundle, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Log.Remove();
        var attributes = EventAttributes;
        var anonymous = (TextMap(Host("DrataFenAnonymousVolumes")) ?? []).Values.ToHashSet();
        var mounted = Mounts(true).Select(mount => mount.Name).OfType<string>().Where(anonymous.Contains).ToList();
        List<Attachment> leaving;
        lock (Engine.Lock) Engine.Containers.Remove(Id);
        lock (Condition)
        {
            isRemoved = true;
            leaving = attachments.ToList();
            attachments.Clear();
            Monitor.PulseAll(Condition);
        }
        foreach (var attachment in leaving)
            attachment.End();
        if (volumes)
            foreach (var name in mounted)
                Quietly(() => Engine.RemoveVolume(name, false));
        Engine.SaveState();
        Engine.Emit("container", "destroy", Id, attributes);
    }
}
