/*
 * Lists five named system colors: red, orange, green, blue and gray.
 */
namespace DrataFen.Theme;

public enum SystemColor { Red, Orange, Green, Blue, Gray }
