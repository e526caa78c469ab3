using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// W1102 linkes Logo: the user's own logo at the left of the dashboard and main header. It is
    /// stored processed (W1810) as a PNG in the Logos folder of the active data profile and can be
    /// changed only while the edition does not lock it.
    /// </summary>
    internal static class W1102LeftLogo
    {
        public const string StoredFileName = "Logo-links.png";

        private static readonly string[] Languages = { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };

        /// <summary>
        /// One text per language code in Languages, in the same order.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "ManageLogos", new[] { "Logos verwalten", "Управление логотипами", "Manage logos", "Logo's beheren", "Gérer les logos", "Gestionar logotipos", "Gerir logótipos", "Διαχείριση λογοτύπων" } },
            { "ManageLeft", new[] { "Linkes Logo verwalten", "Управление левым логотипом", "Manage left logo", "Linker logo beheren", "Gérer le logo de gauche", "Gestionar el logotipo izquierdo", "Gerir o logótipo esquerdo", "Διαχείριση αριστερού λογοτύπου" } },
            { "ManagePrompt", new[] {
                "Ja: neues linkes Logo auswählen.\r\nNein: vorhandenes linkes Logo entfernen.\r\nAbbrechen: nichts ändern.",
                "Да: выбрать новый левый логотип.\r\nНет: удалить текущий левый логотип.\r\nОтмена: ничего не менять.",
                "Yes: choose a new left logo.\r\nNo: remove the current left logo.\r\nCancel: change nothing.",
                "Ja: nieuw linker logo kiezen.\r\nNee: bestaand linker logo verwijderen.\r\nAnnuleren: niets wijzigen.",
                "Oui : choisir un nouveau logo de gauche.\r\nNon : supprimer le logo de gauche actuel.\r\nAnnuler : ne rien modifier.",
                "Sí: elegir un nuevo logotipo izquierdo.\r\nNo: quitar el logotipo izquierdo actual.\r\nCancelar: no cambiar nada.",
                "Sim: escolher um novo logótipo esquerdo.\r\nNão: remover o logótipo esquerdo atual.\r\nCancelar: não alterar nada.",
                "Ναι: επιλογή νέου αριστερού λογοτύπου.\r\nΌχι: αφαίρεση του τρέχοντος αριστερού λογοτύπου.\r\nΆκυρο: καμία αλλαγή." } },
            { "Locked", new[] {
                "Das linke Logo ist in dieser Ausgabe fest hinterlegt und kann nicht geändert werden.",
                "Левый логотип в этой редакции задан жёстко и не может быть изменён.",
                "The left logo is fixed in this edition and cannot be changed.",
                "Het linker logo ligt in deze uitgave vast en kan niet worden gewijzigd.",
                "Le logo de gauche est fixé dans cette édition et ne peut pas être modifié.",
                "El logotipo izquierdo está fijado en esta edición y no se puede cambiar.",
                "O logótipo esquerdo está fixo nesta edição e não pode ser alterado.",
                "Το αριστερό λογότυπο είναι σταθερό σε αυτή την έκδοση και δεν μπορεί να αλλάξει." } },
            { "Saved", new[] { "Das linke Logo wurde gespeichert.", "Левый логотип сохранён.", "The left logo has been saved.", "Het linker logo is opgeslagen.", "Le logo de gauche a été enregistré.", "Se ha guardado el logotipo izquierdo.", "O logótipo esquerdo foi guardado.", "Το αριστερό λογότυπο αποθηκεύτηκε." } },
            { "Removed", new[] { "Das linke Logo wurde entfernt.", "Левый логотип удалён.", "The left logo has been removed.", "Het linker logo is verwijderd.", "Le logo de gauche a été supprimé.", "Se ha quitado el logotipo izquierdo.", "O logótipo esquerdo foi removido.", "Το αριστερό λογότυπο αφαιρέθηκε." } },
            { "Tooltip", new[] { "Eigenes Logo (Klick zum Ändern)", "Свой логотип (щелчок для изменения)", "Own logo (click to change)", "Eigen logo (klik om te wijzigen)", "Logo personnel (cliquer pour modifier)", "Logotipo propio (clic para cambiar)", "Logótipo próprio (clique para alterar)", "Δικό σας λογότυπο (κλικ για αλλαγή)" } },
            { "Select", new[] { "Logo auswählen", "Выбрать логотип", "Choose logo", "Logo kiezen", "Choisir un logo", "Elegir logotipo", "Escolher logótipo", "Επιλογή λογοτύπου" } },
            { "Remove", new[] { "Logo entfernen", "Удалить логотип", "Remove logo", "Logo verwijderen", "Supprimer le logo", "Quitar logotipo", "Remover logótipo", "Αφαίρεση λογοτύπου" } },
            { "Filter", new[] { "Grafikdateien (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Изображения (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Image files (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Afbeeldingen (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Imágenes (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Imagens (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", "Εικόνες (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp" } },
            { "Failed", new[] { "Das Logo konnte nicht übernommen werden.", "Не удалось применить логотип.", "The logo could not be applied.", "Het logo kon niet worden overgenomen.", "Le logo n’a pas pu être appliqué.", "No se pudo aplicar el logotipo.", "Não foi possível aplicar o logótipo.", "Δεν ήταν δυνατή η εφαρμογή του λογοτύπου." } }
        };

        /// <summary>
        /// Text for key in the current language; German when the language is unknown, the key
        /// itself when the key is unknown.
        /// </summary>
        public static string T(string key)
        {
            string[] values;
            if (key == null || !Texts.TryGetValue(key, out values)) return key ?? "";
            int index = Array.IndexOf(Languages, (W500Localization.CurrentLanguage ?? "").Trim().ToUpperInvariant());
            return values[index < 0 ? 0 : index];
        }

        /// <summary>
        /// Editable until activation locks the left logo.
        /// </summary>
        public static bool CanEdit { get { return !W1703EditionConfig.LeftLogoLocked; } }

        /// <summary>
        /// Lets the user pick an image and stores it processed as the left logo. Returns true
        /// only when a new logo was stored.
        /// </summary>
        public static bool Choose(IWin32Window owner, string dataSubfolder)
        {
            if (!CanEdit) return false;
            return ChooseInto(owner, dataSubfolder, StoredFileName, T("Select"), T("Filter"), T("Failed"));
        }

        /// <summary>
        /// Deletes the stored left logo. Returns true when a file was removed.
        /// </summary>
        public static bool Remove(string dataSubfolder)
        {
            if (!CanEdit) return false;
            return RemoveStored(dataSubfolder, StoredFileName);
        }

        /// <summary>
        /// The stored left logo when there is one, otherwise the edition's logo file beside the
        /// program; "" when neither can be named. Never throws, so the dashboard can call it
        /// outside its own error handling.
        /// </summary>
        public static string Resolve(string dataSubfolder, string editionFile)
        {
            string stored = StoredPath(dataSubfolder, StoredFileName);
            if (!string.IsNullOrEmpty(stored) && File.Exists(stored)) return stored;
            return ProgramFile(editionFile);
        }

        /// <summary>
        /// Logos folder of the data profile, or "" when the profile folder cannot be resolved.
        /// </summary>
        internal static string StoredPath(string dataSubfolder, string fileName)
        {
            try
            {
                return Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "Logos", fileName);
            }
            catch
            {
                return "";
            }
        }

        internal static string ProgramFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "";
            try
            {
                return Path.IsPathRooted(fileName) ? fileName : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            }
            catch
            {
                return "";
            }
        }

        internal static bool ChooseInto(IWin32Window owner, string dataSubfolder, string fileName, string title, string filter, string failed)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = title;
                dialog.Filter = filter;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                try
                {
                    string target = Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "Logos", fileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    W1810LogoTransparency.SaveProcessed(dialog.FileName, target, 1600, 1600);
                    return true;
                }
                catch (Exception ex)
                {
                    W500Localization.ShowMessage(failed + "\r\n\r\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
        }

        internal static bool RemoveStored(string dataSubfolder, string fileName)
        {
            string stored = StoredPath(dataSubfolder, fileName);
            if (string.IsNullOrEmpty(stored) || !File.Exists(stored)) return false;
            try
            {
                File.Delete(stored);
                return true;
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage(ex.Message, T("Remove"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
