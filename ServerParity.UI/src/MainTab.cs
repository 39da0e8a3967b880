namespace ServerParity.UI;

/// <summary>The six tab pages, in display order — the index each page claims in <see cref="MainForm"/>.</summary>
internal enum MainTab { Compare, Servers, Sets, History, License, About }
