/*
 * Wraps PageRecord and DeviceCommand items as row objects whose properties read and write straight
 * through to the wrapped item, so an edit made on a row changes that item at once. TableDataRowE
 * maps Name and three status columns onto the record's note, remark, code and comment.
 * TableDataRowP maps a selection flag, a title and a composed value text onto the command.
 * getDataItem hands back the wrapped item itself.
 */
namespace FenviNor
{
    public class TableDataRowE
    {
        /// <summary>
        /// Set once in the constructor; every property of this row reads and writes this one
        /// record.
        /// </summary>
        private PageRecord _RefDataItem;
        
        public TableDataRowE(PageRecord record)
        {
            _RefDataItem = record;
        }

        public string Name
        {
            get { return this._RefDataItem.Note; }
            set { this._RefDataItem.Note = value; }
        }

        public string Status1
        {
            get { return this._RefDataItem.GetRemark(); }
            set { this._RefDataItem.SetRemark(value); }
        }

        public string Status2
        {
            get { return this._RefDataItem.GetCode(); }
            set { this._RefDataItem.SetCode(value); }
        }

        public string Status3
        {
            get { return this._RefDataItem.GetComment(); }
            set { this._RefDataItem.SetComment(value); }
        }

        public PageRecord getDataItem()
        {
            return this._RefDataItem;
        }

    }

    public class TableDataRowP
    {
        private DeviceCommand _RefDataItem;

        public TableDataRowP(DeviceCommand command)
        {
            _RefDataItem = command;
        }

        public bool Selected
        {
            get { return this._RefDataItem.Enabled; }
            set { this._RefDataItem.Enabled = value; }
        }

        public string Name
        {
            get { return this._RefDataItem.Title; }
            set { this._RefDataItem.Title = value; }
        }

        public string Value
        {
            // The displayed text is the result, a looked-up separator string and the protocol; the
            // setter takes that suffix off again, so the result holds the edited text alone.
            get { return this._RefDataItem.GetResult() + ResourceStringTable.LoadString(-800756651) + this._RefDataItem.Protocol; }
            set
            {
                string suffix = ResourceStringTable.LoadString(-800756651) + this._RefDataItem.Protocol;
                // Text that does not end with the current suffix, for example after Protocol has
                // changed, is stored whole as the result.
                this._RefDataItem.SetResult(value.EndsWith(suffix) ? value.Substring(0, value.Length - suffix.Length) : value);
            }
        }

        public DeviceCommand getDataItem()
        {
            return this._RefDataItem;
        }
    }
}
