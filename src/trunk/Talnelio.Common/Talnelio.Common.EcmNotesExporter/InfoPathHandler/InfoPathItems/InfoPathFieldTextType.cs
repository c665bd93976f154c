/*
 * Defines two enums for describing InfoPath form fields: the text kind of a field's value and the
 * kind of control. Each enum ends with a None member.
 */
using System;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems
{
    public enum InfoPathFieldTextType
    {
        Text, Time, Date, Decimal, Currency, Password, User, Percent, None
  
    }
    public enum InfoPathFieldType
    {
        Button, RepeatingSection, Attachment, Calendar,
        TextBox, RichTextBox, DropDownListBox, DialogListBox, RadioButton, CheckBox, TimeZone, PeoplePicker, None
    }
}
