using System;

namespace ZenneRia
{
    /// <summary>
    /// W2007: texts of the invitation and club communication pages. Callers pass the German text;
    /// it is shown in the current language where a translation table holds it, otherwise in German.
    /// </summary>
    internal static class W2007Text
    {
        internal static string T(string german)
        {
            return W500Localization.ProgramText(german);
        }

        /// <summary>
        /// Built-in templates are stored in German. For the template list they are shown as a copy
        /// in the current language with the same Id and BuiltIn flag, so applying and deleting
        /// still find the stored template. Own templates are returned unchanged.
        /// </summary>
        internal static W2007InvitationTemplateRecord LocalizeBuiltIn(W2007InvitationTemplateRecord template)
        {
            if (template == null || !template.BuiltIn) return template;
            return new W2007InvitationTemplateRecord
            {
                Id = template.Id,
                Name = T(template.Name),
                Subject = T(template.Subject),
                InvitationText = T(template.InvitationText),
                MailBody = T(template.MailBody),
                BuiltIn = true
            };
        }
    }
}
