/// <summary>
/// Plain mutable record whose fields are all public: two byte fields, an int Size and seven strings
/// that start empty. The three-argument constructor fills Label, Note and Tag. The paired Get and
/// Set methods for Note, Tag, Remark, Code and Comment read or assign the field directly without
/// checks, so a null passed in replaces the empty default.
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

    public PageRecord(string label, string note, string tag)
    {
        Label = label;
        Note = note;
        Tag = tag;
    }

    public string GetNote()
    {
        return Note;
    }

    public void SetNote(string value)
    {
        Note = value;
    }

    public string GetTag()
    {
        return Tag;
    }

    public void SetTag(string value)
    {
        Tag = value;
    }

    public string GetRemark()
    {
        return Remark;
    }

    public void SetRemark(string value)
    {
        Remark = value;
    }

    public string GetCode()
    {
        return Code;
    }

    public void SetCode(string value)
    {
        Code = value;
    }

    public string GetComment()
    {
        return Comment;
    }

    public void SetComment(string value)
    {
        Comment = value;
    }
}
