/*
 * Builds every path the service keeps under its own folder in the user's local application data.
 * AppData is computed once, when the class is first used, and the other paths combine it anew on
 * each read.
 */
using System;
using System.IO;

namespace DrataFen.Source.Service {
    public static class FilePaths {
        /// <summary>Local Application Data</summary>
        public static string AppData { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrataFen");

        public static string Computers          => Path.Combine(AppData, "Computers.json");
        public static string License            => Path.Combine(AppData, "License");
        public static string Machines           => Path.Combine(AppData, "Virtual Machines");
        public static string BaseOS             => Path.Combine(AppData, "Base OS");
    }
}
