/*
 * Converts Docker timestamp text into UTC DateTime values without throwing. Parse checks the
 * RFC3339 layout byte by byte and reads the date, time, optional fraction and zone offset. It then
 * turns the civil date into a day count and adds ticks to the Unix epoch. Unix converts a count of
 * seconds. Both methods return null for malformed input, zero dates or values outside DateTime's
 * range.
 */
namespace DrataFen.Source.Containers;

static class DockerDate
{
    /// <summary>
    /// Parses an RFC3339 timestamp as produced by the Docker API, such as
    /// <c>2026-05-17T20:43:48.5915076Z</c> or <c>2022-10-17T11:23:16.331+02:00</c>.
    ///
    /// Zero dates are returned as null.
    /// </summary>
    public static DateTime? Parse(string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Reads count ASCII digits from start as a decimal number, for example "2026" gives 2026;
        // returns null if the run passes the end or meets a non-digit.
        int? Number(int start, int count)
        {
            if (start + count > bytes.Length) return null;
            int value = 0;
            for (int index = start; index < start + count; index += 1)
            {
                byte one = bytes[index];
                if (one is < 48 or > 57) return null;
                value = value * 10 + bytes[index] - 48;
            }
            return value;
        }
        // The minimum length of 20 lets the separator checks and the later read at index 19 index
        // the array directly; a seconds value of 60 is accepted for leap seconds.
        if (bytes.Length < 20 ||
            Number(0, 4) is not int year ||
            bytes[4] is not 45 || // -
            Number(5, 2) is not int month ||
            bytes[7] is not 45 || // -
            Number(8, 2) is not int day ||
            bytes[10] is not 84 and not 116 and not 32 || // T, t or space
            Number(11, 2) is not int hour ||
            bytes[13] is not 58 || // :
            Number(14, 2) is not int minute ||
            bytes[16] is not 58 || // :
            Number(17, 2) is not int second ||
            month < 1 || month > 12 ||
            day < 1 || day > 31 ||
            hour >= 24 || minute >= 60 || second > 60)
        {
            return null; // Not RFC3339
        }

        int index = 19;
        double fraction = 0;
        if (bytes[index] == 46) // .
        {
            index += 1;
            double place = 0.1;
            int start = index;
            // Accumulates digits at decreasing place values, so ".5915076" gives 0.5915076; a dot
            // with no digits is rejected.
            while (index < bytes.Length && bytes[index] is >= 48 and <= 57)
            {
                fraction += (bytes[index] - 48) * place;
                place /= 10;
                index += 1;
            }
            if (index == start) return null;
        }
        // Reaching the end here means no zone designator follows the time.
        if (index >= bytes.Length) return null;
        int offset = 0;
        switch (bytes[index])
        {
            case 90 or 122: // Z or z
                index += 1;
                break;
            case 43 or 45: // + or -
                if (Number(index + 1, 2) is not int offsetHour ||
                    index + 3 >= bytes.Length ||
                    bytes[index + 3] is not 58 || // :
                    Number(index + 4, 2) is not int offsetMinute)
                {
                    return null; // Not RFC3339
                }
                // For "+02:00" the offset is 7200; it is subtracted below, so 11:23 local becomes
                // 09:23 UTC.
                offset = (bytes[index] == 45 ? -1 : 1) * (offsetHour * 3_600 + offsetMinute * 60);
                index += 6;
                break;
            default:
                return null; // Missing time zone
        }
        // Rejecting years 0000 and 0001 turns the zero date 0001-01-01T00:00:00Z into null, as
        // does any trailing text.
        if (index != bytes.Length || year <= 1) return null; // Not RFC3339 or a zero date

        // Compute days since January 1, 1970 using the proleptic Gregorian calendar
        int adjustedYear = month <= 2 ? year - 1 : year;
        // Years are counted from March so a leap day falls last, and the floor division groups
        // them into 400-year eras; for 2026-05-17, era 5, yearOfEra 26, dayOfYear 77 and dayOfEra
        // 9573 give 20590 days since 1970.
        int era = (adjustedYear >= 0 ? adjustedYear : adjustedYear - 399) / 400;
        int yearOfEra = adjustedYear - era * 400;
        int dayOfYear = (153 * (month > 2 ? month - 3 : month + 9) + 2) / 5 + day - 1;
        int dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + dayOfYear;
        long seconds =
            (era * 146_097L + dayOfEra - 719_468) * 86_400L +
            hour * 3_600L + minute * 60 + second - offset;
        // The cast truncates the fraction to whole ticks, dropping digits beyond seven decimal
        // places.
        long ticks = DateTime.UnixEpoch.Ticks + seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond);
        // Offsets can push a valid-looking date outside DateTime's range, so this returns null
        // instead of letting the constructor throw.
        return ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks ? null : new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// Null, zero and negative counts give null; the upper bound keeps AddSeconds inside DateTime's
    /// range, which ends before year 10000.
    /// </summary>
    public static DateTime? Unix(long? seconds) =>
        seconds is > 0 and < 253402300800 ? DateTime.UnixEpoch.AddSeconds(seconds.Value) : null;
}
