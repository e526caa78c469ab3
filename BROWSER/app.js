// BW browser access: sign in with the BW1 pairing code, pick a competition and a participant,
// lock the participant, enter the series values and save them at BW1.
"use strict";
(function () {
    var csrf = "";
    var competition = null;
    var editing = null; // { participant, revision } of the locked participant
    var heartbeat = null;

    function $(id) { return document.getElementById(id); }

    function show(text, error) {
        $("message").textContent = text || "";
        $("message").className = error ? "error" : "";
    }

    // A fixed browser id, so BW1 sees this browser as the same workstation on every login.
    function browserId() {
        var id = localStorage.getItem("bwBrowserId") || "";
        if (!/^[0-9a-f]{32}$/.test(id)) {
            var bytes = new Uint8Array(16);
            crypto.getRandomValues(bytes);
            id = Array.prototype.map.call(bytes, function (b) { return ("0" + b.toString(16)).slice(-2); }).join("");
            localStorage.setItem("bwBrowserId", id);
        }
        return id;
    }

    // Every POST carries JSON and the CSRF token; a 401 means the BW1 session is gone.
    function call(method, path, body) {
        var options = { method: method, credentials: "same-origin", headers: {} };
        if (method === "POST") {
            options.headers["Content-Type"] = "application/json";
            options.headers["X-W-CSRF"] = csrf;
            options.body = JSON.stringify(body || {});
        }
        return fetch(path, options).then(function (response) {
            return response.json().catch(function () {
                return { ok: false, message: "Ungültige Antwort von BW1 (" + response.status + ")." };
            }).then(function (data) {
                if (response.status === 401) signedOut(data.message);
                return data;
            });
        }, function () {
            return { ok: false, message: "BW1 ist nicht erreichbar." };
        });
    }

    // The message is shown only when a session was lost, not on the first visit.
    function signedOut(text) {
        var wasSignedIn = csrf !== "";
        csrf = "";
        if (heartbeat) clearInterval(heartbeat);
        heartbeat = null;
        $("main").hidden = true;
        $("logout").hidden = true;
        $("login").hidden = false;
        $("status").textContent = "";
        show(wasSignedIn ? text : "", true);
    }

    function loadState() {
        return call("GET", "/api/state").then(function (data) {
            if (!data.ok) { if (!$("main").hidden || $("login").hidden) signedOut(data.message); return; }
            csrf = data.csrf;
            $("login").hidden = true;
            $("main").hidden = false;
            $("logout").hidden = false;
            $("status").textContent = data.status + " · " + data.operatorCount + " von " + data.licensedMaximum + " Arbeitsplätzen";
            if (!heartbeat) heartbeat = setInterval(beat, 5000);
            var select = $("competition");
            var chosen = competition ? competition.id : select.value;
            select.textContent = "";
            data.competitions.forEach(function (c) {
                var option = document.createElement("option");
                option.value = c.id;
                option.textContent = c.date + " · " + c.name + " (" + c.status + ")";
                select.appendChild(option);
            });
            if (chosen && data.competitions.some(function (c) { return c.id === chosen; })) select.value = chosen;
            if (select.value) return loadCompetition(select.value);
        });
    }

    function loadCompetition(id) {
        return call("GET", "/api/competition?id=" + encodeURIComponent(id)).then(function (data) {
            if (!data.ok) { show(data.message, true); return; }
            competition = data.competition;
            renderParticipants();
        });
    }

    function beat() {
        call("POST", "/api/heartbeat", {}).then(function (data) {
            if (!data.ok && csrf) show(data.message, true);
        });
    }

    function renderParticipants() {
        var body = $("participants");
        body.textContent = "";
        competition.participants.forEach(function (p) {
            var row = document.createElement("tr");
            if (editing && editing.participant.id === p.id) row.className = "editing";
            [p.startNumber, p.fullName, p.club, p.valueClass, p.total].forEach(function (value) {
                var cell = document.createElement("td");
                cell.textContent = value === null || value === undefined ? "" : String(value);
                row.appendChild(cell);
            });
            var cell = document.createElement("td");
            var button = document.createElement("button");
            button.type = "button";
            button.textContent = "Erfassen";
            button.addEventListener("click", function () { edit(p.id, false); });
            cell.appendChild(button);
            row.appendChild(cell);
            body.appendChild(row);
        });
    }

    // Locks the participant at BW1 before input is possible; a previous lock is released first.
    function edit(participantId, keepValues) {
        var release = editing && editing.participant.id !== participantId ? unlock() : Promise.resolve();
        return release.then(function () {
            return call("POST", "/api/lock", { competitionId: competition.id, participantId: participantId });
        }).then(function (data) {
            show(data.message, !data.ok);
            if (!data.ok || !data.participant) return;
            var values = keepValues ? seriesValues() : null;
            editing = { participant: data.participant, revision: data.revision };
            renderEntry(values);
            renderParticipants();
        });
    }

    function unlock() {
        var current = editing;
        editing = null;
        $("entry").hidden = true;
        if (!current) return Promise.resolve();
        return call("POST", "/api/unlock", { competitionId: competition.id, participantId: current.participant.id });
    }

    function renderEntry(values) {
        var p = editing.participant;
        $("entryTitle").textContent = (p.startNumber ? p.startNumber + " · " : "") + p.fullName;
        var series = $("series");
        series.textContent = "";
        for (var i = 0; i < competition.seriesCount; i++) {
            var label = document.createElement("label");
            label.textContent = "Serie " + (i + 1) + " ";
            var input = document.createElement("input");
            input.inputMode = "decimal";
            var value = values ? values[i] : (p.seriesValues || [])[i];
            input.value = value === undefined || value === null || isNaN(value) ? "" : String(value);
            input.addEventListener("input", updateSum);
            label.appendChild(input);
            series.appendChild(label);
        }
        $("entry").hidden = false;
        updateSum();
    }

    // Empty fields count as 0; a decimal comma is accepted.
    function seriesValues() {
        return Array.prototype.map.call($("series").querySelectorAll("input"), function (input) {
            var text = input.value.trim().replace(",", ".");
            return text === "" ? 0 : Number(text);
        });
    }

    function updateSum() {
        var values = seriesValues();
        $("sum").textContent = values.some(isNaN) ? "?" : String(values.reduce(function (a, b) { return a + b; }, 0));
    }

    // Sends the series with all other fields as BW1 gave them; BW1 checks limits and revision.
    function save(event) {
        event.preventDefault();
        var values = seriesValues();
        if (values.some(isNaN)) { show("Bitte nur Zahlen eintragen.", true); return; }
        var p = editing.participant;
        call("POST", "/api/save", {
            CompetitionId: competition.id,
            ParticipantId: p.id,
            ExpectedRevision: editing.revision,
            SeriesValues: values,
            HasTotalCorrection: p.hasTotalCorrection,
            CorrectedTotal: p.correctedTotal,
            TotalCorrectionReason: p.totalCorrectionReason || "",
            TieDistanceMm: p.tieDistanceMm,
            TieDistanceEntered: p.tieDistanceEntered,
            ManualPriority: p.manualPriority,
            Note: p.note || "",
            BowDetails: p.bowDetails
        }).then(function (data) {
            show(data.message, !data.ok);
            if (!data.ok || !data.competition) return;
            competition = data.competition;
            var saved = competition.participants.filter(function (x) { return x.id === p.id; })[0];
            if (saved && editing) { editing = { participant: saved, revision: saved.revision }; renderEntry(null); }
            renderParticipants();
        });
    }

    function login(event) {
        event.preventDefault();
        var name = $("name").value.trim();
        localStorage.setItem("bwBrowserName", name);
        call("POST", "/api/login", { code: $("code").value, installationId: browserId(), name: name }).then(function (data) {
            show(data.message, !data.ok);
            if (!data.ok) return;
            csrf = data.csrf;
            $("code").value = "";
            // After a lost session the entry stays on screen and is locked again.
            return loadState().then(function () { if (editing && competition) return edit(editing.participant.id, true); });
        });
    }

    function logout() {
        unlock().then(function () { return call("POST", "/api/logout", {}); }).then(function (data) {
            competition = null;
            signedOut(data.message);
            $("message").className = data.ok ? "" : "error";
        });
    }

    document.addEventListener("DOMContentLoaded", function () {
        $("name").value = localStorage.getItem("bwBrowserName") || "";
        $("loginForm").addEventListener("submit", login);
        $("entry").addEventListener("submit", save);
        $("release").addEventListener("click", function () { unlock().then(function (data) { if (data) show(data.message, !data.ok); renderParticipants(); }); });
        $("logout").addEventListener("click", logout);
        $("competition").addEventListener("change", function () {
            unlock().then(function () { competition = null; return loadCompetition($("competition").value); });
        });
        call("GET", "/api/info").then(function (info) {
            if (!info.enabled) { show("Der Browserzugang ist an BW1 nicht freigegeben.", true); return; }
            return loadState();
        });
    });
})();
