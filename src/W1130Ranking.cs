/*
 * Turns a competition's participant results into ranked display rows, and supplies the localized
 * labels for the browser-access window. Build drops pending registrations, groups the rest by
 * effective ranking class and sorts each group with Compare. It then hands out competition-style
 * places and a tie/notes text per row, built by BuildTieDecision. Compare and HasSameRank first
 * check whether a shared total must stay an unresolved tie, and only otherwise defer to
 * BW0300Scoring.Compare, so sorting, place numbering and tie notes all agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZenneRia
{
    internal static class W1130Ranking
    {
        /// <summary>
        /// Returns an empty list, not null, when there is no competition or participant list, so
        /// callers can bind the result directly.
        /// </summary>
        internal static List<RankedRow> Build(CompetitionRecord competition, AppData data)
        {
            var rows = new List<RankedRow>();
            if (competition == null || competition.Participants == null) return rows;
            // Every non-pending participant goes through BW0300Scoring.Validate before any
            // comparison runs, so ranking works on validated results.
            foreach (var participant in competition.Participants.Where(x => !BW0300Scoring.IsPendingRegistration(x)))
                BW0300Scoring.Validate(competition, participant);
            // Classes are grouped ordinal case-insensitively, so "Recurve" and "recurve" share one
            // group, and the group key is the spelling met first. Groups are then ordered
            // alphabetically by the current culture.
            var grouped = competition.Participants.Where(x => !BW0300Scoring.IsPendingRegistration(x)).GroupBy(x => GetEffectiveRankingClass(x), StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase);
            foreach (var group in grouped)
            {
                // Last and first name only break order between participants that Compare reports
                // as equal. They fix the listing order but never change the place number.
                var ordered = group.OrderBy(x => x, Comparer<ParticipantResult>.Create((a, b) => Compare(competition, a, b)))
                    .ThenBy(x => x.LastName, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.FirstName, StringComparer.CurrentCultureIgnoreCase).ToList();
                // prev holds the previous row of the same group and is reset per group, so places
                // restart at 1 in every class.
                int place = 0; ParticipantResult prev = null;
                for (int i = 0; i < ordered.Count; i++)
                {
                    var p = ordered[i];
                    // Competition ranking: a participant equal to the one before keeps that place,
                    // otherwise the place jumps to its 1-based position. For example, totals 290,
                    // 285, 285, 280 give places 1, 2, 2, 4.
                    if (prev == null || !HasSameRank(competition, prev, p)) place = i + 1;
                    string decision = BuildTieDecision(competition, ordered, p);
                    // ValueClass is the trimmed group key, not the raw entry. Series values are
                    // formatted with "0.##" in the current culture, so 10 becomes "10" and 9.456
                    // becomes "9.46". A null series yields an empty string.
                    rows.Add(new RankedRow { Place = place, StartNumber = p.StartNumber, Name = p.FullName, Club = p.Club, ValueClass = group.Key, Series = string.Join(" | ", (p.SeriesValues ?? new List<decimal>()).Select(x => x.ToString("0.##")).ToArray()), Total = p.Total, Decision = decision, ParticipantId = p.Id });
                    prev = p;
                }
            }
            return rows;
        }
        /// <summary>
        /// Sort comparer used by Build and HasSameRank; a negative result ranks a ahead of b.
        /// </summary>
        internal static int Compare(CompetitionRecord competition, ParticipantResult a, ParticipantResult b)
        {
            // Null handling puts non-null results first: (x, null) gives -1, (null, x) gives 1 and
            // (null, null) gives 0.
            if (a == null || b == null) return a != null ? -1 : (b != null ? 1 : 0);
            // With equal totals, the whole field is checked for an unresolvable tie in a's
            // effective class, including a and b themselves. If any non-pending participant in
            // that class with the same total lacks complete details or carries a total correction,
            // the result is 0. For example, if A and B both have 280 and a third 280 shooter has a
            // correction, A and B share a place.
            if (a.Total == b.Total && competition != null && competition.Participants != null)
            {
                var valueClass = GetEffectiveRankingClass(a);
                if (competition.Participants.Any(p => p != null && !BW0300Scoring.IsPendingRegistration(p) && p.Total == a.Total
                    && string.Equals(GetEffectiveRankingClass(p), valueClass, StringComparison.OrdinalIgnoreCase)
                    && (!BW0300Scoring.HasCompleteDetails(p) || p.HasTotalCorrection))) return 0;
            }
            // In every other case the detailed comparison in BW0300Scoring decides.
            return BW0300Scoring.Compare(competition, a, b);
        }
        /// <summary>
        /// Null on either side never counts as the same rank, although Compare itself would report
        /// 0 for two nulls.
        /// </summary>
        internal static bool HasSameRank(CompetitionRecord competition, ParticipantResult a, ParticipantResult b)
        { return a != null && b != null && Compare(competition, a, b) == 0; }
        /// <summary>
        /// Builds a space-separated note from up to four parts: correction, class review, tie with
        /// its status, and summary-only entry. The final Trim removes the leading space left when
        /// the first part is empty.
        /// </summary>
        internal static string BuildTieDecision(CompetitionRecord competition, List<ParticipantResult> ordered, ParticipantResult p)
        {
            if (p == null) return "";
            string result = p.HasTotalCorrection ? BW0300UiText.T("corrected") : "";
            // Checks the raw ValueClass, not the trimmed effective class. The comparison is
            // ordinal and case-sensitive, so a blank class or exactly "Offene Wertung" triggers
            // the note, but " Offene Wertung " does not.
            if (competition != null && string.Equals(competition.Federation, "DSB", StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(p.ValueClass) || string.Equals(p.ValueClass, "Offene Wertung", StringComparison.Ordinal)))
                result += " " + BW0300UiText.T("classReview");
            // Participants are told apart by Id, so a tie is reported only against a different
            // participant in the same class list that Compare treats as equal.
            if (ordered.Any(x => x.Id != p.Id && Compare(competition, x, p) == 0))
            {
                result += " " + BW0300UiText.T("tie");
                // The candidates are everyone with the same total, whether or not Compare ties
                // them.
                var tied = ordered.Where(x => x.Id != p.Id && x.Total == p.Total).ToList();
                // A tie status is only computed when p and all same-total rivals have complete
                // details and no correction. Otherwise the note stays a bare tie marker.
                if (!p.HasTotalCorrection && BW0300Scoring.HasCompleteDetails(p) && tied.All(x => !x.HasTotalCorrection && BW0300Scoring.HasCompleteDetails(x)))
                {
                    // Only the first equal-comparing rival in sorted order feeds TieStatus, even
                    // when more than two participants are tied.
                    var other = tied.FirstOrDefault(x => Compare(competition, x, p) == 0);
                    if (other != null) result += " " + BW0300Scoring.TieStatus(competition, p, other);
                }
            }
            // A participant without entered bow details is flagged as entered from totals only,
            // independent of any tie.
            if (p.BowDetails == null || !p.BowDetails.DetailsEntered) result += " " + BW0300UiText.T("summary");
            return result.Trim();
        }
        /// <summary>
        /// Null and blank classes fall back to the fixed open class "Offene Wertung". Other values
        /// are trimmed, so " Recurve " and "Recurve" rank together.
        /// </summary>
        internal static string GetEffectiveRankingClass(ParticipantResult participant)
        {
            if (participant == null) return "Offene Wertung";
            if (!string.IsNullOrWhiteSpace(participant.ValueClass)) return participant.ValueClass.Trim();
            return "Offene Wertung";
        }
    }
    /// <summary>
    /// Each property is a getter that passes W1101LicenseWords.L eight translations in one fixed
    /// order, the same order in every property. The text is therefore re-selected on each access.
    /// </summary>
    internal static class W1130BrowserWords
    {
        internal static string Title { get { return W1101LicenseWords.L("Browserzugang", "Доступ через браузер", "Browser access", "Browsertoegang", "Accès par navigateur", "Acceso por navegador", "Acesso pelo navegador", "Πρόσβαση μέσω προγράμματος περιήγησης"); } }
        /// <summary>
        /// The leading step numbers 1–3 are part of the translated text, so reordering Address,
        /// Pairing and Certificate means editing every language.
        /// </summary>
        internal static string Address { get { return W1101LicenseWords.L("1. Adresse für den Browser-Arbeitsplatz", "1. Адрес для браузерного рабочего места", "1. Address for the browser workstation", "1. Adres voor de browserwerkplek", "1. Adresse du poste navigateur", "1. Dirección del puesto del navegador", "1. Endereço do posto no navegador", "1. Διεύθυνση σταθμού περιήγησης"); } }
        internal static string Pairing { get { return W1101LicenseWords.L("2. Arbeitsplatz-Code für die Anmeldung", "2. Код рабочего места для входа", "2. Workstation code for sign-in", "2. Werkplekcode voor aanmelden", "2. Code du poste pour la connexion", "2. Código del puesto para iniciar sesión", "2. Código do posto para iniciar sessão", "2. Κωδικός σταθμού για σύνδεση"); } }
        internal static string Certificate { get { return W1101LicenseWords.L("3. Serverzertifikat beim ersten Zugriff prüfen", "3. Проверить сертификат сервера при первом доступе", "3. Verify the server certificate on first access", "3. Servercertificaat bij eerste toegang controleren", "3. Vérifier le certificat du serveur au premier accès", "3. Verificar el certificado del servidor al primer acceso", "3. Verificar o certificado do servidor no primeiro acesso", "3. Ελέγξτε το πιστοποιητικό στην πρώτη πρόσβαση"); } }
        /// <summary>
        /// The intro text names a demo limit of two clients, repeated in every language, so a
        /// change to that figure has to be made in all eight strings.
        /// </summary>
        internal static string Intro { get { return W1101LicenseWords.L(
            "Dieser BW1-Rechner muss laufen. Der andere Rechner oder das Tablet muss im selben LAN/WLAN sein. Dort genügt ein unterstützter Browser; Internet ist nicht erforderlich. Browser und installierte Clients teilen sich die gekaufte Clientzahl (Demo: 2 Clients).",
            "Компьютер BW1 должен работать. Другой компьютер или планшет должен быть в той же локальной сети. Достаточно поддерживаемого браузера; Интернет не требуется. Браузерные и установленные клиенты используют общую лицензию (демо: 2 клиента).",
            "This BW1 computer must be running. Connect the other computer or tablet to the same LAN/Wi-Fi. A supported browser is sufficient; no Internet is required. Browser and installed clients share the licensed client limit (demo: 2 clients).",
            "Deze BW1-computer moet aanstaan. Verbind de andere computer of tablet met hetzelfde LAN/wifi. Een ondersteunde browser volstaat; internet is niet nodig. Browser- en geïnstalleerde clients delen de licentielimiet (demo: 2 clients).",
            "Cet ordinateur BW1 doit rester allumé. Reliez l’autre ordinateur ou tablette au même réseau local. Un navigateur pris en charge suffit ; Internet n’est pas nécessaire. Tous les clients partagent la limite de licence (démo : 2 clients).",
            "Este equipo BW1 debe estar encendido. Conecte el otro equipo o tableta a la misma red local. Basta un navegador compatible; no se requiere Internet. Todos los clientes comparten el límite de licencia (demo: 2 clientes).",
            "Este computador BW1 deve estar ligado. Ligue o outro computador ou tablet à mesma rede local. Basta um navegador compatível; não é necessária Internet. Todos os clientes partilham o limite da licença (demo: 2 clientes).",
            "Ο υπολογιστής BW1 πρέπει να λειτουργεί. Συνδέστε τον άλλο υπολογιστή ή tablet στο ίδιο τοπικό δίκτυο. Αρκεί υποστηριζόμενο πρόγραμμα περιήγησης, χωρίς Internet. Όλοι οι πελάτες μοιράζονται το όριο άδειας (δοκιμή: 2 πελάτες)."); } }
        /// <summary>
        /// Tells the user to compare the SHA-256 fingerprint shown in the browser with the one in
        /// this window, or to export the public certificate; the Export property supplies that
        /// button label.
        /// </summary>
        internal static string Trust { get { return W1101LicenseWords.L(
            "BW1 verwendet ein eigenes lokales HTTPS-Zertifikat. Vergleichen Sie vor dem ersten Vertrauen den SHA-256-Fingerabdruck im Browser mit diesem Fenster. Nur bei Übereinstimmung bestätigen. Alternativ das öffentliche Zertifikat exportieren und auf dem Client als vertrauenswürdig einrichten. Bei abweichendem Fingerabdruck abbrechen. Internet Explorer wird nicht unterstützt.",
            "BW1 использует локальный сертификат HTTPS. Перед доверием сравните отпечаток SHA-256 в браузере с этим окном. Подтверждайте только при совпадении. Можно экспортировать открытый сертификат и настроить доверие на клиенте. При несовпадении отмените. Internet Explorer не поддерживается.",
            "BW1 uses its own local HTTPS certificate. Before trusting it, compare the SHA-256 fingerprint in the browser with this window. Confirm only if they match. Alternatively export the public certificate and configure trust on the client. Cancel if the fingerprint differs. Internet Explorer is not supported.",
            "BW1 gebruikt een eigen lokaal HTTPS-certificaat. Vergelijk vóór vertrouwen de SHA-256-vingerafdruk in de browser met dit venster. Bevestig alleen bij overeenkomst. U kunt ook het openbare certificaat exporteren en op de client vertrouwen instellen. Annuleer bij verschil. Internet Explorer wordt niet ondersteund.",
            "BW1 utilise son propre certificat HTTPS local. Avant de lui faire confiance, comparez son empreinte SHA-256 dans le navigateur à cette fenêtre. Confirmez uniquement si elles correspondent. Vous pouvez exporter le certificat public et configurer la confiance sur le client. Sinon, annulez. Internet Explorer n’est pas pris en charge.",
            "BW1 utiliza su propio certificado HTTPS local. Antes de confiar, compare la huella SHA-256 del navegador con esta ventana. Confirme solo si coinciden. También puede exportar el certificado público y configurar la confianza en el cliente. Si difiere, cancele. Internet Explorer no es compatible.",
            "O BW1 usa um certificado HTTPS local próprio. Antes de confiar, compare a impressão digital SHA-256 no navegador com esta janela. Confirme apenas se coincidir. Pode exportar o certificado público e configurar a confiança no cliente. Se for diferente, cancele. O Internet Explorer não é suportado.",
            "Το BW1 χρησιμοποιεί δικό του τοπικό πιστοποιητικό HTTPS. Πριν το εμπιστευτείτε, συγκρίνετε το SHA-256 στο πρόγραμμα περιήγησης με αυτό το παράθυρο. Επιβεβαιώστε μόνο αν ταιριάζει. Εναλλακτικά εξάγετε το δημόσιο πιστοποιητικό και ρυθμίστε την εμπιστοσύνη στον πελάτη. Διαφορετικά ακυρώστε. Δεν υποστηρίζεται Internet Explorer."); } }
        internal static string Export { get { return W1101LicenseWords.L("Zertifikat exportieren", "Экспорт сертификата", "Export certificate", "Certificaat exporteren", "Exporter le certificat", "Exportar certificado", "Exportar certificado", "Εξαγωγή πιστοποιητικού"); } }
        internal static string Shortcut { get { return W1101LicenseWords.L("Browser-Verknüpfung speichern", "Сохранить ярлык браузера", "Save browser shortcut", "Browsersnelkoppeling opslaan", "Enregistrer le raccourci", "Guardar acceso directo", "Guardar atalho", "Αποθήκευση συντόμευσης"); } }
        internal static string Open { get { return W1101LicenseWords.L("Browser öffnen", "Открыть браузер", "Open browser", "Browser openen", "Ouvrir le navigateur", "Abrir navegador", "Abrir navegador", "Άνοιγμα προγράμματος περιήγησης"); } }
        internal static string Network { get { return W1101LicenseWords.L("Netzwerkfreigabe einrichten", "Настроить доступ к сети", "Configure network access", "Netwerktoegang instellen", "Configurer l’accès réseau", "Configurar acceso de red", "Configurar acesso à rede", "Ρύθμιση πρόσβασης δικτύου"); } }
        /// <summary>
        /// NetworkDone and NetworkError are the success and failure messages for the action
        /// labelled by Network.
        /// </summary>
        internal static string NetworkDone { get { return W1101LicenseWords.L("Netzwerkfreigabe für das private lokale Netz eingerichtet.", "Доступ в частной локальной сети настроен.", "Access configured for the private local network.", "Toegang voor het particuliere lokale netwerk ingesteld.", "Accès configuré pour le réseau local privé.", "Acceso configurado para la red local privada.", "Acesso configurado para a rede local privada.", "Ρυθμίστηκε πρόσβαση στο ιδιωτικό τοπικό δίκτυο."); } }
        internal static string NetworkError { get { return W1101LicenseWords.L("Netzwerkfreigabe nicht eingerichtet. Windows-Administratorbestätigung und privates Netzwerkprofil prüfen.", "Доступ не настроен. Проверьте подтверждение администратора Windows и частный профиль сети.", "Access not configured. Check Windows administrator approval and the private network profile.", "Toegang niet ingesteld. Controleer Windows-beheerdersbevestiging en het particuliere netwerkprofiel.", "Accès non configuré. Vérifiez l’autorisation administrateur Windows et le profil réseau privé.", "Acceso no configurado. Compruebe la autorización de administrador de Windows y el perfil de red privada.", "Acesso não configurado. Verifique a autorização de administrador Windows e o perfil de rede privada.", "Η πρόσβαση δεν ρυθμίστηκε. Ελέγξτε την έγκριση διαχειριστή Windows και το ιδιωτικό προφίλ δικτύου."); } }
        internal static string Missing { get { return W1101LicenseWords.L("Browserzugang noch nicht verfügbar. BW1-Server, Netzwerk und Lizenzfreigabe prüfen.", "Доступ пока недоступен. Проверьте сервер BW1, сеть и лицензию.", "Browser access is unavailable. Check the BW1 server, network and licence.", "Browsertoegang niet beschikbaar. Controleer BW1-server, netwerk en licentie.", "Accès indisponible. Vérifiez le serveur BW1, le réseau et la licence.", "Acceso no disponible. Compruebe el servidor BW1, la red y la licencia.", "Acesso indisponível. Verifique o servidor BW1, a rede e a licença.", "Η πρόσβαση δεν είναι διαθέσιμη. Ελέγξτε διακομιστή BW1, δίκτυο και άδεια."); } }
    }
}
