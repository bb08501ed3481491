/// <summary>
/// Plain holder for text entries; string fields start empty rather than null, but the setters
/// accept null.
/// </summary>
public sealed class PageRecord
{
    public byte Kind;
    public byte Level;
    public string Label = string.Empty;
    public string Note = string.Empty;
    public string Tag = string.Empty;

    public int Size;
    public string Remark = string.Empty;
    public string Code = string.Empty;
    public string Comment = string.Empty;

    public PageRecord()
    {
    }

    /// <summary>
    /// Fills only Label, Note and Tag; Kind, Level and Size stay zero and the rest stay empty.
    /// </summary>
    public PageRecord(string channelFriendlyName, string units, string txt)
    {
        Label = channelFriendlyName;
        Note = units;
        Tag = txt;
    }

    public string GetNote()
    {
        return Note;
    }

    public void SetNote(string by)
    {
        Note = by;
    }

    public string GetTag()
    {
        return Tag;
    }

    public void SetTag(string by)
    {
        Tag = by;
    }

    public string GetRemark()
    {
        return Remark;
    }

    public void SetRemark(string por)
    {
        Remark = por;
    }

    public string GetCode()
    {
        return Code;
    }

    public void SetCode(string por)
    {
        Code = por;
    }

    public string GetComment()
    {
        return Comment;
    }

    public void SetComment(string por)
    {
        Comment = por;
    }
}
