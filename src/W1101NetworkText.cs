/*
 * Translates fixed German status and error messages into the other listed languages through a
 * table keyed by the exact German text. TryTranslate first tries an exact match, then two message
 * shapes that carry variable parts: a server-status line with two counts, and a fixed prefix
 * followed by free detail text. Failing those, it splits text that starts with a known paragraph
 * followed by a blank line and translates the two parts separately, the second one recursively.
 * Unrecognized text comes back unchanged with a false result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZenneRia
{
    internal static class W1101NetworkText
    {
        /// <summary>
        /// The position in this array selects the translation. Index 0 is German, the source
        /// language, and index i maps to element i - 1 of each Text row, so every row must list its
        /// translations in this order from Russian onward. Adding a language means appending a code
        /// here and appending a matching entry to every row.
        /// </summary>
        private static readonly string[] Languages = new[] { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        /// <summary>
        /// Keys are the exact German texts under ordinal comparison, so changing a dash, quote or
        /// letter in the message a caller passes breaks the match. Two keys are not plain messages:
        /// the server-status key holds {0} and {1} placeholders for string.Format, and the
        /// demo-binding key ends in a colon and a space because it is matched as a prefix.
        /// </summary>
        private static readonly Dictionary<string, string[]> Text = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "BW1-Lizenz deaktiviert – BW2-Freigaben gesperrt.", new[] { "Лицензия BW1 деактивирована — доступ BW2 заблокирован.", "BW1 license deactivated – BW2 access blocked.", "BW1-licentie gedeactiveerd – BW2-toegang geblokkeerd.", "Licence BW1 désactivée – accès BW2 bloqué.", "Licencia BW1 desactivada: acceso BW2 bloqueado.", "Licença BW1 desativada – acesso BW2 bloqueado.", "Η άδεια BW1 απενεργοποιήθηκε – η πρόσβαση BW2 αποκλείστηκε." } },
            { "BW1-Lizenz deaktiviert – BW2-Freigabe gesperrt.", new[] { "Лицензия BW1 деактивирована — доступ BW2 заблокирован.", "BW1 license deactivated – BW2 access blocked.", "BW1-licentie gedeactiveerd – BW2-toegang geblokkeerd.", "Licence BW1 désactivée – accès BW2 bloqué.", "Licencia BW1 desactivada: acceso BW2 bloqueado.", "Licença BW1 desativada – acesso BW2 bloqueado.", "Η άδεια BW1 απενεργοποιήθηκε – η πρόσβαση BW2 αποκλείστηκε." } },
            { "BW2 wartet auf die verifizierte Freigabe von BW1 – Eingaben gesperrt.", new[] { "BW2 ожидает проверенного разрешения BW1 — ввод заблокирован.", "BW2 is waiting for verified BW1 authorization – input blocked.", "BW2 wacht op geverifieerde toestemming van BW1 – invoer geblokkeerd.", "BW2 attend l’autorisation vérifiée de BW1 – saisie bloquée.", "BW2 espera la autorización verificada de BW1: entrada bloqueada.", "BW2 aguarda a autorização verificada de BW1 – introdução bloqueada.", "Το BW2 αναμένει επαληθευμένη εξουσιοδότηση BW1 – η εισαγωγή έχει αποκλειστεί." } },
            { "VERBINDUNG ZU BW1 VERLOREN – Eingaben pausiert; automatische Wiederverbindung läuft.", new[] { "СВЯЗЬ С BW1 ПОТЕРЯНА — ввод приостановлен; выполняется автоматическое подключение.", "BW1 CONNECTION LOST – input paused; reconnecting automatically.", "VERBINDING MET BW1 VERLOREN – invoer gepauzeerd; automatisch opnieuw verbinden.", "CONNEXION BW1 PERDUE – saisie suspendue ; reconnexion automatique en cours.", "CONEXIÓN CON BW1 PERDIDA: entrada pausada; reconexión automática en curso.", "LIGAÇÃO A BW1 PERDIDA – introdução suspensa; a restabelecer automaticamente.", "ΧΑΘΗΚΕ Η ΣΥΝΔΕΣΗ BW1 – η εισαγωγή ανεστάλη· αυτόματη επανασύνδεση σε εξέλιξη." } },
            { "BW2 abgemeldet – ohne BW1 sind Eingaben gesperrt.", new[] { "BW2 отключён — без BW1 ввод заблокирован.", "BW2 signed out – input requires BW1.", "BW2 afgemeld – invoer vereist BW1.", "BW2 déconnecté – la saisie nécessite BW1.", "BW2 desconectado: la entrada requiere BW1.", "BW2 desligado – a introdução requer BW1.", "Το BW2 αποσυνδέθηκε – η εισαγωγή απαιτεί BW1." } },
            { "BW2 benötigt den Arbeitsplatz-Code von BW1 und eine erreichbare BW1. BW2 kann nicht allein starten.", new[] { "BW2 требуется код рабочего места BW1 и доступный BW1. BW2 не запускается отдельно.", "BW2 needs the workstation code from BW1 and a reachable BW1. BW2 cannot start on its own.", "BW2 heeft de werkplekcode van BW1 en een bereikbare BW1 nodig. BW2 kan niet zelfstandig starten.", "BW2 nécessite le code de poste de BW1 et un BW1 accessible. BW2 ne peut pas démarrer seul.", "BW2 necesita el código de puesto de BW1 y un BW1 accesible. BW2 no puede iniciarse solo.", "BW2 precisa do código de posto de BW1 e de um BW1 acessível. BW2 não pode iniciar sozinho.", "Το BW2 χρειάζεται τον κωδικό σταθμού του BW1 και προσβάσιμο BW1. Το BW2 δεν ξεκινά αυτόνομα." } },
            { "BW2 kann nicht allein starten. Bitte BW1 starten und die Netzwerkverbindung prüfen.", new[] { "BW2 не запускается отдельно. Запустите BW1 и проверьте сетевое соединение.", "BW2 cannot start on its own. Start BW1 and check the network connection.", "BW2 kan niet zelfstandig starten. Start BW1 en controleer de netwerkverbinding.", "BW2 ne peut pas démarrer seul. Démarrez BW1 et vérifiez la connexion réseau.", "BW2 no puede iniciarse solo. Inicie BW1 y compruebe la conexión de red.", "BW2 não pode iniciar sozinho. Inicie BW1 e verifique a ligação de rede.", "Το BW2 δεν ξεκινά αυτόνομα. Εκκινήστε το BW1 και ελέγξτε τη σύνδεση δικτύου." } },
            { "BW1 hat die Lizenz deaktiviert. Die BW2-Vollfreigabe ist sofort beendet; die 60-Minuten-Frist gilt hier nicht.", new[] { "BW1 деактивировал лицензию. Полный доступ BW2 прекращён немедленно; срок 60 минут здесь не действует.", "BW1 has deactivated the license. BW2 full access ends immediately; the 60-minute period does not apply.", "BW1 heeft de licentie gedeactiveerd. Volledige BW2-toegang eindigt direct; de termijn van 60 minuten geldt hier niet.", "BW1 a désactivé la licence. L’accès complet BW2 cesse immédiatement ; le délai de 60 minutes ne s’applique pas.", "BW1 ha desactivado la licencia. El acceso completo de BW2 termina inmediatamente; no se aplica el plazo de 60 minutos.", "BW1 desativou a licença. O acesso completo de BW2 termina imediatamente; o prazo de 60 minutos não se aplica.", "Το BW1 απενεργοποίησε την άδεια. Η πλήρης πρόσβαση BW2 λήγει αμέσως· δεν ισχύει η περίοδος 60 λεπτών." } },
            { "BW2 kann keine BW1-Serverrolle übernehmen.", new[] { "BW2 не может выполнять роль сервера BW1.", "BW2 cannot take the BW1 server role.", "BW2 kan de BW1-serverrol niet overnemen.", "BW2 ne peut pas assumer le rôle serveur BW1.", "BW2 no puede asumir el rol de servidor BW1.", "BW2 não pode assumir a função de servidor BW1.", "Το BW2 δεν μπορεί να αναλάβει τον ρόλο διακομιστή BW1." } },
            { "Diesen Rechner zuerst über „Mit vorhandener BW1 verbinden“ als BW2 einrichten.", new[] { "Сначала настройте этот компьютер как BW2 через «Подключиться к существующему BW1».", "First set up this computer as BW2 using “Connect to an existing BW1”.", "Stel deze computer eerst als BW2 in via ‘Verbinden met bestaande BW1’.", "Configurez d’abord cet ordinateur comme BW2 via « Se connecter à un BW1 existant ».", "Configure primero este equipo como BW2 mediante «Conectar con un BW1 existente».", "Configure primeiro este computador como BW2 através de «Ligar a um BW1 existente».", "Ρυθμίστε πρώτα αυτόν τον υπολογιστή ως BW2 μέσω «Σύνδεση με υπάρχον BW1»." } },
            { "Eine Verbindung als BW2 setzt die Arbeitsplatzrolle BW2 voraus.", new[] { "Для подключения как BW2 требуется роль рабочего места BW2.", "Connecting as BW2 requires the BW2 workstation role.", "Verbinden als BW2 vereist de BW2-werkplekrol.", "La connexion en tant que BW2 nécessite le rôle de poste BW2.", "La conexión como BW2 requiere el rol de puesto BW2.", "A ligação como BW2 requer a função de posto BW2.", "Η σύνδεση ως BW2 απαιτεί τον ρόλο σταθμού BW2." } },
            { "Ein Arbeitsplatz-Code wird ausschließlich auf BW2 eingelesen.", new[] { "Код рабочего места вводится только на BW2.", "A workstation code is entered only on BW2.", "Een werkplekcode wordt uitsluitend op BW2 ingevoerd.", "Un code de poste est saisi uniquement sur BW2.", "El código de puesto se introduce únicamente en BW2.", "O código de posto é introduzido apenas em BW2.", "Ο κωδικός σταθμού εισάγεται μόνο στο BW2." } },
            { "Diese BW1-Freigabe enthält keinen zusätzlichen BW2-Arbeitsplatz.", new[] { "Эта лицензия BW1 не включает дополнительные рабочие места BW2.", "This BW1 authorization includes no additional BW2 workstation.", "Deze BW1-toestemming bevat geen extra BW2-werkplek.", "Cette autorisation BW1 ne comprend aucun poste BW2 supplémentaire.", "Esta autorización BW1 no incluye ningún puesto BW2 adicional.", "Esta autorização BW1 não inclui postos BW2 adicionais.", "Αυτή η εξουσιοδότηση BW1 δεν περιλαμβάνει πρόσθετο σταθμό BW2." } },
            { "Die BW1-Lizenz wurde deaktiviert. BW2-Freigaben bleiben gesperrt.", new[] { "Лицензия BW1 деактивирована. Доступ BW2 остаётся заблокированным.", "The BW1 license was deactivated. BW2 access remains blocked.", "De BW1-licentie is gedeactiveerd. BW2-toegang blijft geblokkeerd.", "La licence BW1 a été désactivée. L’accès BW2 reste bloqué.", "La licencia BW1 se ha desactivado. El acceso BW2 sigue bloqueado.", "A licença BW1 foi desativada. O acesso BW2 permanece bloqueado.", "Η άδεια BW1 απενεργοποιήθηκε. Η πρόσβαση BW2 παραμένει αποκλεισμένη." } },
            { "Die signierte BW1-Freischaltung ist unvollständig.", new[] { "Подписанная активация BW1 неполна.", "The signed BW1 activation is incomplete.", "De ondertekende BW1-activering is onvolledig.", "L’activation BW1 signée est incomplète.", "La activación firmada de BW1 está incompleta.", "A ativação assinada de BW1 está incompleta.", "Η υπογεγραμμένη ενεργοποίηση BW1 είναι ελλιπής." } },
            { "BW1 besitzt keine gültige Netzwerkfreigabe.", new[] { "BW1 не имеет действительного сетевого разрешения.", "BW1 has no valid network authorization.", "BW1 heeft geen geldige netwerktoestemming.", "BW1 ne dispose d’aucune autorisation réseau valide.", "BW1 no tiene una autorización de red válida.", "BW1 não tem uma autorização de rede válida.", "Το BW1 δεν διαθέτει έγκυρη εξουσιοδότηση δικτύου." } },
            { "Die 45-Tage-Demo von BW1 ist abgelaufen.", new[] { "45-дневная демоверсия BW1 истекла.", "The BW1 45-day demo has expired.", "De 45-daagse BW1-demo is verlopen.", "La démo BW1 de 45 jours a expiré.", "La demo de 45 días de BW1 ha caducado.", "A demonstração de 45 dias de BW1 expirou.", "Η δοκιμή 45 ημερών του BW1 έληξε." } },
            { "Die BW1-Freigabe fehlt.", new[] { "Отсутствует разрешение BW1.", "The BW1 authorization is missing.", "De BW1-toestemming ontbreekt.", "L’autorisation BW1 est absente.", "Falta la autorización de BW1.", "Falta a autorização de BW1.", "Λείπει η εξουσιοδότηση BW1." } },
            { "Die verifizierte BW1-Freigabe hat ein unbekanntes Format.", new[] { "Проверенное разрешение BW1 имеет неизвестный формат.", "The verified BW1 authorization has an unknown format.", "De geverifieerde BW1-toestemming heeft een onbekend formaat.", "L’autorisation BW1 vérifiée possède un format inconnu.", "La autorización BW1 verificada tiene un formato desconocido.", "A autorização BW1 verificada tem um formato desconhecido.", "Η επαληθευμένη εξουσιοδότηση BW1 έχει άγνωστη μορφή." } },
            { "Der BW1-Sitzungsschlüssel ist ungültig.", new[] { "Ключ сеанса BW1 недействителен.", "The BW1 session key is invalid.", "De BW1-sessiesleutel is ongeldig.", "La clé de session BW1 est invalide.", "La clave de sesión BW1 no es válida.", "A chave de sessão BW1 é inválida.", "Το κλειδί συνεδρίας BW1 είναι μη έγκυρο." } },
            { "Die BW1-Arbeitsplatzfreigabe ist ungültig.", new[] { "Разрешение рабочего места BW1 недействительно.", "The BW1 workstation authorization is invalid.", "De BW1-werkplektoestemming is ongeldig.", "L’autorisation de poste BW1 est invalide.", "La autorización de puesto BW1 no es válida.", "A autorização de posto BW1 é inválida.", "Η εξουσιοδότηση σταθμού BW1 είναι μη έγκυρη." } },
            { "Die 45-Tage-Freigabe von BW1 ist abgelaufen oder ungültig.", new[] { "45-дневное разрешение BW1 истекло или недействительно.", "The BW1 45-day authorization has expired or is invalid.", "De 45-daagse BW1-toestemming is verlopen of ongeldig.", "L’autorisation BW1 de 45 jours a expiré ou est invalide.", "La autorización BW1 de 45 días ha caducado o no es válida.", "A autorização BW1 de 45 dias expirou ou é inválida.", "Η εξουσιοδότηση 45 ημερών του BW1 έληξε ή είναι μη έγκυρη." } },
            { "Die WLIZ von BW1 konnte nicht verifiziert werden.", new[] { "Не удалось проверить WLIZ от BW1.", "The WLIZ from BW1 could not be verified.", "De WLIZ van BW1 kon niet worden geverifieerd.", "La WLIZ de BW1 n’a pas pu être vérifiée.", "No se pudo verificar la WLIZ de BW1.", "Não foi possível verificar a WLIZ de BW1.", "Δεν ήταν δυνατή η επαλήθευση της WLIZ του BW1." } },
            { "Die Netzfreigabe stimmt nicht mit der signierten WLIZ überein.", new[] { "Сетевое разрешение не соответствует подписанной WLIZ.", "The network authorization does not match the signed WLIZ.", "De netwerktoestemming komt niet overeen met de ondertekende WLIZ.", "L’autorisation réseau ne correspond pas à la WLIZ signée.", "La autorización de red no coincide con la WLIZ firmada.", "A autorização de rede não corresponde à WLIZ assinada.", "Η εξουσιοδότηση δικτύου δεν αντιστοιχεί στην υπογεγραμμένη WLIZ." } },
            { "Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: ", new[] { "Не удалось перенести существующую привязку демоверсии в полную версию: ", "The existing demo workstation binding could not be carried into the full version: ", "De bestaande demowerkplekbinding kon niet naar de volledige versie worden overgezet: ", "L’association du poste de démonstration n’a pas pu être conservée dans la version complète : ", "No se pudo conservar la vinculación del puesto de demo en la versión completa: ", "Não foi possível manter a associação do posto de demonstração na versão completa: ", "Δεν ήταν δυνατή η διατήρηση της σύνδεσης του δοκιμαστικού σταθμού στην πλήρη έκδοση: " } },
            { "BW1-SERVER AKTIV · {0} von {1} BW2-Arbeitsplätzen angemeldet", new[] { "СЕРВЕР BW1 АКТИВЕН · подключено рабочих мест BW2: {0} из {1}", "BW1 SERVER ACTIVE · {0} of {1} BW2 workstations connected", "BW1-SERVER ACTIEF · {0} van {1} BW2-werkplekken verbonden", "SERVEUR BW1 ACTIF · {0} postes BW2 connectés sur {1}", "SERVIDOR BW1 ACTIVO · {0} de {1} puestos BW2 conectados", "SERVIDOR BW1 ATIVO · {0} de {1} postos BW2 ligados", "ΔΙΑΚΟΜΙΣΤΗΣ BW1 ΕΝΕΡΓΟΣ · συνδεδεμένοι σταθμοί BW2: {0} από {1}" } }
        };

        /// <summary>
        /// Returns true when the text is recognized; result then holds the translation, or the
        /// original text when the language is German or unknown.
        /// </summary>
        internal static bool TryTranslate(string text, string language, out string result)
        {
            // Setting result to the input first means every false return, and the German branch,
            // hands back the original text.
            result = text;
            // Null or empty text is never looked up, and result keeps that same null or empty
            // value.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // A null language counts as German, and codes are lower-cased before lookup, so "EN"
            // finds index 2. A code that is not in the list gives -1.
            int index = Array.IndexOf(Languages, (language ?? "de").ToLowerInvariant());
            // German and unknown codes both leave the text unchanged. The return value then only
            // reports whether the whole text is an exact key, so status lines, prefixed messages
            // and multi-paragraph messages report false here even though they would translate for
            // other languages.
            if (index <= 0)
            {
                return Text.ContainsKey(text);
            }

            string[] translated;
            if (Text.TryGetValue(text, out translated))
            {
                // For example, "fr" is index 4 and reads element 3 of the row, which is the French
                // text.
                result = translated[index - 1];
                return true;
            }
            // Status lines are built with concrete counts, so they never match the placeholder key
            // exactly. This pattern extracts both numbers and formats them into the translated
            // template. With "en", "BW1-SERVER AKTIV · 2 von 5 BW2-Arbeitsplätzen angemeldet"
            // becomes "BW1 SERVER ACTIVE · 2 of 5 BW2 workstations connected".
            Match match = Regex.Match(text, @"^BW1-SERVER AKTIV · ([0-9]+) von ([0-9]+) BW2-Arbeitsplätzen angemeldet$");
            if (match.Success)
            {
                // Only digit groups can reach this point, so the counts are inserted as they
                // appear and are not re-parsed or localized.
                result = string.Format(Text["BW1-SERVER AKTIV · {0} von {1} BW2-Arbeitsplätzen angemeldet"][index - 1], match.Groups[1].Value, match.Groups[2].Value);
                return true;
            }
            // The text after this prefix, such as an error detail, is not in the table and is kept
            // untranslated.
            if (text.StartsWith("Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: ", StringComparison.Ordinal))
            {
                // Cutting at the key's length keeps the detail unchanged and appends it after the
                // translated prefix, which also ends in a separator.
                result = Text["Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: "][index - 1] + text.Substring("Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: ".Length);
                return true;
            }
            // For multi-paragraph text, the part before the first CRLF blank line must be an exact
            // key. A split at position 0 is rejected, so text that begins with a blank line is not
            // split. If the first paragraph is unknown, the method returns false even when later
            // paragraphs are known.
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split > 0 && Text.TryGetValue(text.Substring(0, split), out translated))
            {
                string suffix;
                // The remainder after the four separator characters goes through the same rules,
                // so further known paragraphs, status lines or prefixes are also translated. Its
                // boolean result is ignored, so an unknown remainder passes through unchanged.
                // Recursion ends because each call receives a strictly shorter string.
                TryTranslate(text.Substring(split + 4), language, out suffix);
                // The blank line is rebuilt between the two parts, so the paragraph layout matches
                // the input.
                result = translated[index - 1] + "\r\n\r\n" + suffix;
                return true;
            }
            // No rule matched; result still holds the original text.
            return false;
        }
    }
}
