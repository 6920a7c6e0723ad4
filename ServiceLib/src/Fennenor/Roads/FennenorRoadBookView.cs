namespace ServiceLib.Fennenor.Roads;

/// <summary>路书及其 NOTE 来源（可缺）的只读视图。</summary>
public sealed record FennenorRoadBookView(FennenorRoadBook Book, FennenorNoteSource? NoteSource);
