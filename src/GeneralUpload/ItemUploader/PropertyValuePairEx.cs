using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Represent PropertyValuePair Class Extended
    /// </summary>
    public class PropertyValuePairEx : PropertyValuePair
    {
        #region Private Fields
        private readonly LotusNotesExporter _exporter;
        private readonly Item _item;
        private string _value;
        private readonly bool _isRichText;
        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyValuePairEx"/> class.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="item">The item.</param>
        /// <param name="exporter">The exporter.</param>
        /// <param name="isRichText">if set to <c>true</c> [is rich text].</param>
        public PropertyValuePairEx(Property property, Item item, LotusNotesExporter exporter, bool isRichText)
            : base(property, null)
        {
            // The base class gets a null value. The real value is fetched only when Value is first
            // read.
            _item = item;
            _exporter = exporter;
            _isRichText = isRichText;
        }


        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public override object Value
        {
            get
            {
                // A null result is not cached, so every read asks the exporter again until it
                // gives a non-null string.
                if (_value == null)
                {
                    _value = _exporter.GetPropertyValue(_item, Property, _isRichText);
                }

                return _value;
            }
            // Only strings are stored. Any other value is kept as null, so the next read fetches
            // from the exporter.
            set { _value = value as string; }
        }
    }
}
