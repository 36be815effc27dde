using System.Text;

namespace DrataFen.Source.Containers;

// lines arrive on stream threads and the ui drains them in batches. `Add` keeps only the last
// `lineLimit` lines / `byteLimit` utf-8 bytes, so a chatty guest can't grow memory between draws.
// `Add` signals once per empty-to-nonempty edge so the ui schedules a single drain.
internal sealed class LogBatch(int lineLimit, int byteLimit) {
    readonly object gate = new();
    readonly LinkedList<string> lines = new();
    int bytes;
    bool isScheduled;

    // true when the caller must wake the ui (first line since the last `Take`)
    public bool Add(List<string> more) {
        lock (gate) {
            foreach (string line in more) {
                lines.AddLast(line);
                // The +1 counts the newline each line costs on screen, so byteLimit bounds the
                // joined text; a 3-byte line counts as 4.
                bytes += Encoding.UTF8.GetByteCount(line) + 1;
            }
            // Trimming stops at zero lines, so a single line larger than byteLimit empties the
            // batch instead of looping forever.
            while (lines.Count > 0 && (lines.Count > lineLimit || bytes > byteLimit)) {
                bytes -= Encoding.UTF8.GetByteCount(lines.First!.Value) + 1;
                lines.RemoveFirst();
            }
            // Only the first Add after a Take returns true; later calls rely on the drain already
            // queued.
            if (isScheduled) return false;
            isScheduled = true;
            return true;
        }
    }

    // clears the schedule flag before copying, so a line arriving mid-invoke schedules the next one
    public List<string> Take() {
        lock (gate) {
            isScheduled = false;
            List<string> result = lines.ToList();
            lines.Clear();
            // Counted bytes must reset with the list, or the next Add would trim lines it never
            // held.
            bytes = 0;
            return result;
        }
    }
}
