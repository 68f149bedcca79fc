-- Grundsystem der zaltetix-Datenbank (Schemas y42, std, mpm).
-- DbUp stellt "set ROLE y42_admins;" voran (SQLPreprocessor), daher gehoeren alle Objekte y42_admins.
-- Das Schema y42 legt die Einrichtung vor dem ersten Lauf an (DbUp schreibt sein Journal y42.dbupdates hinein).

CREATE SCHEMA std;
CREATE SCHEMA mpm;

-- Rechte der Programme (y42_benutzer), auch fuer spaeter angelegte Objekte (z. B. mpm.marktplaetze_matching_NNNNN)
GRANT USAGE ON SCHEMA y42, std, mpm TO y42_benutzer;
ALTER DEFAULT PRIVILEGES IN SCHEMA y42, std, mpm GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO y42_benutzer;
ALTER DEFAULT PRIVILEGES IN SCHEMA y42, std, mpm GRANT USAGE ON SEQUENCES TO y42_benutzer;

-- Alle Zeitstempel sind "timestamp without time zone" in UTC
CREATE FUNCTION y42.utc_now() RETURNS timestamp LANGUAGE sql STABLE
AS $$ SELECT (now() AT TIME ZONE 'UTC')::timestamp $$;

-- geaendert_am setzt die Datenbank (die Modelle schreiben es nicht)
CREATE FUNCTION y42.setze_geaendert_am() RETURNS trigger LANGUAGE plpgsql
AS $$
BEGIN
    NEW.geaendert_am := y42.utc_now();
    RETURN NEW;
END $$;

-- ---------------------------------------------------------------- y42

CREATE TABLE y42.benutzer (
    id serial PRIMARY KEY,
    benutzername text NOT NULL,
    vorname text,
    nachname text
);

CREATE TABLE y42.computer (
    id serial PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE y42.gruppen (
    id serial PRIMARY KEY,
    name text NOT NULL,
    bemerkung text,
    sys_key text
);

CREATE TABLE y42.benutzer_gruppen_r (
    id_benutzer integer NOT NULL,
    id_gruppe integer NOT NULL,
    PRIMARY KEY (id_benutzer, id_gruppe)
);

CREATE TABLE y42.module (
    id serial PRIMARY KEY,
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    id_computer integer NOT NULL,
    id_benutzer integer NOT NULL,
    name_exe text NOT NULL,
    pfad_exe text NOT NULL,
    name_modul text,
    menue_eintrag text,
    version text,
    ping timestamp,
    pid_kontrollzentrum text NOT NULL DEFAULT '',
    ignoriere_beim_monitoring boolean NOT NULL DEFAULT false
);

-- Ein doppeltes Insert muss scheitern (Option.SchreibeOptionWennSieNichtExistiert)
CREATE TABLE y42.optionen (
    schluessel text NOT NULL,
    id_benutzer integer NOT NULL,
    id_computer integer NOT NULL,
    parameter text NOT NULL,
    wert text,
    PRIMARY KEY (schluessel, id_benutzer, id_computer, parameter)
);

CREATE TABLE y42.tempdaten (
    schluessel text NOT NULL,
    id_benutzer integer NOT NULL,
    id_computer integer NOT NULL,
    parameter text NOT NULL,
    wert text,
    gueltig_bis timestamp NOT NULL,
    PRIMARY KEY (schluessel, id_benutzer, id_computer, parameter)
);

CREATE TABLE y42.lizenzen (
    id serial PRIMARY KEY,
    programm text,
    nummer text,
    anz_benutzer integer,
    aktiviert_am timestamp,
    gueltig_bis timestamp,
    lizenz_text text,
    daten text,
    lic text
);

CREATE TABLE y42.nachrichten (
    id serial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    id_absender integer,
    absender text,
    id_gruppe integer,
    betreff text,
    nachricht text,
    wichtig integer NOT NULL DEFAULT 0
);

CREATE TABLE y42.nachrichten_empfaenger_r (
    id_nachricht integer NOT NULL,
    id_empfaenger integer NOT NULL,
    ist_gelesen integer NOT NULL DEFAULT 0,
    ist_geloescht integer NOT NULL DEFAULT 0,
    PRIMARY KEY (id_nachricht, id_empfaenger)
);

-- ---------------------------------------------------------------- std (Modelle in brideTor/Models/Std)

CREATE TABLE std.steuersaetze (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    kennung integer NOT NULL DEFAULT 0,
    gueltig_ab timestamp NOT NULL,
    steuersatz numeric NOT NULL DEFAULT 0
);

CREATE TABLE std.marken (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    name text,
    bemerkung text
);

CREATE TABLE std.lieferanten (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    kennung text,
    name text,
    bemerkung text,
    hauptmarke_id bigint
);

CREATE TABLE std.lager (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    check_daten text,
    check_systemdienst text,
    name text,
    bemerkung text,
    hat_automatik integer NOT NULL DEFAULT 0,
    script text
);

CREATE TABLE std.preislisten (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    check_daten text,
    check_systemdienst text,
    name text,
    bemerkung text,
    hat_automatik integer NOT NULL DEFAULT 0,
    script text,
    ist_brutto integer NOT NULL DEFAULT 0
);

CREATE TABLE std.artikel (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    stand_daten timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    check_daten text,
    check_systemdienst text,
    hauptlieferant_id bigint,
    marke_id bigint,
    artikelnummer text,
    artikelnummer_hersteller text,
    warnhinweis text,
    gtin text,
    bezeichnung text,
    zusatz text,
    langtext text,
    mindestbestand numeric NOT NULL DEFAULT 0,
    verkaufseinheit numeric NOT NULL DEFAULT 0,
    verpackungseinheit numeric NOT NULL DEFAULT 0,
    preiseinheit numeric NOT NULL DEFAULT 0,
    gewicht numeric,
    uvp numeric,
    steuersatz_kennung integer NOT NULL DEFAULT 0,
    grundpreis_menge numeric,
    grundpreis_bezug_menge integer,
    grundpreis_bezug_einheit text,
    artikelgruppe_kennung text,
    rabattfaehig integer NOT NULL DEFAULT 0,
    bonusfaehig integer NOT NULL DEFAULT 0,
    variante_von_id bigint,
    varianten text,
    erste_lagerbuchung timestamp,
    info_1 text,
    info_2 text,
    info_3 text,
    info_4 text,
    info_5 text,
    info_6 text,
    info_7 text,
    info_8 text,
    info_9 text,
    info_10 text,
    info_11 text,
    info_12 text,
    info_13 text,
    info_14 text,
    info_15 text,
    info_16 text,
    info_17 text,
    info_18 text,
    info_19 text,
    info_20 text
);

CREATE TABLE std.artikel_bilder (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    bearbeitet integer NOT NULL DEFAULT 0,
    id_artikel bigint NOT NULL DEFAULT 0,
    datei_pfad text,
    datei_datum timestamp NOT NULL,
    datei_groesse bigint NOT NULL DEFAULT 0,
    datei_checksumme text
);

CREATE TABLE std.artikel_lager_r (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    id_artikel bigint NOT NULL DEFAULT 0,
    id_lager bigint NOT NULL DEFAULT 0,
    bestand numeric NOT NULL DEFAULT 0
);

CREATE TABLE std.artikel_lieferanten_r (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    id_artikel bigint NOT NULL DEFAULT 0,
    id_lieferant bigint NOT NULL DEFAULT 0,
    artikelnummer_lieferant text
);

CREATE TABLE std.artikel_preislisten_r (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    id_artikel bigint NOT NULL DEFAULT 0,
    id_preisliste bigint NOT NULL DEFAULT 0,
    preis numeric,
    referenzpreis numeric,
    anzahl numeric NOT NULL DEFAULT 0
);

CREATE TABLE std.artikel_rabatte (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    id_preisliste bigint NOT NULL DEFAULT 0,
    id_artikel bigint NOT NULL DEFAULT 0,
    prozent numeric NOT NULL DEFAULT 0,
    wert numeric NOT NULL DEFAULT 0,
    anzahl numeric NOT NULL DEFAULT 0
);

CREATE TABLE std.adressen (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    titel text,
    anrede text,
    vorname text,
    nachname text,
    email text,
    telefon text,
    firma text,
    zusatz text,
    dhl_packstation_nummer text,
    dhl_packstation_kundennummer text,
    kontakt text,
    strasse text,
    hausnummer text,
    plz text,
    stadt text,
    land text,
    land_iso3 text
);

CREATE TABLE std.marktplaetze (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    check_daten text,
    check_connector text,
    name text,
    bemerkung text,
    edit_info text,
    preisliste_bezeichnung text,
    preisliste_id bigint NOT NULL DEFAULT 0,
    preisliste_2_bezeichnung text,
    preisliste_2_id bigint NOT NULL DEFAULT 0,
    preisliste_3_bezeichnung text,
    preisliste_3_id bigint NOT NULL DEFAULT 0,
    preisliste_4_bezeichnung text,
    preisliste_4_id bigint NOT NULL DEFAULT 0,
    preisliste_5_bezeichnung text,
    preisliste_5_id bigint NOT NULL DEFAULT 0,
    lager_bezeichnung text,
    lager_id bigint NOT NULL DEFAULT 0,
    lager_2_bezeichnung text,
    lager_2_id bigint NOT NULL DEFAULT 0,
    lager_3_bezeichnung text,
    lager_3_id bigint NOT NULL DEFAULT 0,
    lager_4_bezeichnung text,
    lager_4_id bigint NOT NULL DEFAULT 0,
    lager_5_bezeichnung text,
    lager_5_id bigint NOT NULL DEFAULT 0,
    script_kategorien text
);

CREATE TABLE std.bestellungen (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    import_kennung text,
    import_id text,
    import_stand timestamp,
    id_marktplatz bigint,
    marktplatz_id_kunde text,
    marktplatz_kundennummer text,
    marktplatz_bestellt_am timestamp NOT NULL,
    marktplatz_bestellnummer text,
    zaltetix_bestellnummer text,
    id_rechnungsadresse bigint,
    id_lieferadresse bigint,
    waehrung text,
    zahlung_kennung text,
    zahlung_text text,
    zahlung_zusatz text,
    zahlung_transaktionskennung text,
    kommentar text,
    portokosten numeric NOT NULL DEFAULT 0,
    porto_bezahlt_am_wws timestamp,
    porto_bezahlt_am_wws_geaendert_am timestamp,
    porto_bezahlt_am_mp timestamp,
    porto_bezahlt_am_mp_geaendert_am timestamp,
    versandart text,
    status_wws integer,
    status_wws_geaendert_am timestamp,
    status_mp integer,
    status_mp_geaendert_am timestamp
);

CREATE TABLE std.bestellpositionen (
    id bigserial PRIMARY KEY,
    erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
    geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
    id_bestellung bigint NOT NULL DEFAULT 0,
    id_artikel bigint NOT NULL DEFAULT 0,
    artikel_import_kennung text,
    artikel_import_id text,
    artikel_marke text,
    artikel_nummer text,
    artikel_bezeichnung text,
    anzahl numeric NOT NULL DEFAULT 0,
    preis numeric NOT NULL DEFAULT 0,
    mwst_id bigint NOT NULL DEFAULT 0,
    mwst_satz numeric NOT NULL DEFAULT 0,
    in_wws_exportiert_am timestamp,
    in_wws_verarbeitet integer NOT NULL DEFAULT 0,
    versendet_am_wws timestamp,
    versendet_am_wws_geaendert_am timestamp,
    versendet_am_mp timestamp,
    versendet_am_mp_geaendert_am timestamp,
    versendet_mit_wws text,
    versendet_mit_wws_geaendert_am timestamp,
    versendet_mit_mp text,
    versendet_mit_mp_geaendert_am timestamp,
    tracking_wws text,
    tracking_wws_geaendert_am timestamp,
    tracking_mp text,
    tracking_mp_geaendert_am timestamp,
    bezahlt_am_wws timestamp,
    bezahlt_am_wws_geaendert__am timestamp,
    bezahlt_am_mp timestamp,
    bezahlt_am_mp_geaendert_am timestamp
);

-- Der SelectlineConnector liest die Bestellungen der Shop-Connectoren unter diesen Namen
-- (Modelle MarktplatzBestellung/MarktplatzBestellposition); sein Update der Positionen schreibt durch.
CREATE VIEW std.marktplaetze_bestellungen AS
SELECT id, erstellt_am, geaendert_am, import_kennung, import_id, import_stand, id_marktplatz,
       status_wws AS status, marktplatz_id_kunde, marktplatz_kundennummer, marktplatz_bestellt_am,
       marktplatz_bestellnummer, zaltetix_bestellnummer, id_rechnungsadresse, id_lieferadresse, waehrung,
       zahlung_kennung, zahlung_text, zahlung_zusatz, zahlung_transaktionskennung, kommentar, portokosten,
       versandart
  FROM std.bestellungen;

CREATE VIEW std.marktplaetze_bestellpositionen AS
SELECT id, erstellt_am, geaendert_am, id_bestellung, id_artikel, artikel_import_kennung, artikel_import_id,
       artikel_marke, artikel_nummer, artikel_bezeichnung, anzahl, preis, mwst_id, mwst_satz,
       in_wws_exportiert_am, in_wws_verarbeitet
  FROM std.bestellpositionen;

CREATE TRIGGER geaendert_am BEFORE UPDATE ON y42.module FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.steuersaetze FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.marken FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.lieferanten FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.lager FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.preislisten FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel_bilder FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel_lager_r FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel_lieferanten_r FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel_preislisten_r FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.artikel_rabatte FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.adressen FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.marktplaetze FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.bestellungen FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();
CREATE TRIGGER geaendert_am BEFORE UPDATE ON std.bestellpositionen FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am();

-- ---------------------------------------------------------------- mpm

-- Jeder Marktplatz hat seine eigene Matching-Tabelle mpm.marktplaetze_matching_NNNNN (Modell MarktplatzMatching,
-- Name aus der Id wie Id.ToString("00000") in den Connectoren). Kein Programm legt sie an: das tut die
-- Datenbank, sobald ein Marktplatz eingefuegt wird (als y42_admins, die Programme duerfen in mpm nichts anlegen).
CREATE FUNCTION mpm.lege_matching_tabelle_an() RETURNS trigger LANGUAGE plpgsql SECURITY DEFINER
AS $$
DECLARE
    tabelle text := 'marktplaetze_matching_' || lpad(NEW.id::text, greatest(5, length(NEW.id::text)), '0');
BEGIN
    EXECUTE format('CREATE TABLE mpm.%I (
        id bigserial PRIMARY KEY,
        erstellt_am timestamp NOT NULL DEFAULT y42.utc_now(),
        geaendert_am timestamp NOT NULL DEFAULT y42.utc_now(),
        id_marktplatz bigint NOT NULL DEFAULT 0,
        zaltetix_typ text,
        zaltetix_id bigint NOT NULL DEFAULT 0,
        zaltetix_stand timestamp,
        marktplatz_id text,
        im_marktplatz integer NOT NULL DEFAULT 0,
        zusatzinfo_1 text,
        zusatzinfo_2 text,
        zusatzinfo_3 text,
        zusatzinfo_4 text,
        zusatzinfo_5 text,
        fehler_anz integer NOT NULL DEFAULT 0,
        fehler_am timestamp
    )', tabelle);
    EXECUTE format('CREATE TRIGGER geaendert_am BEFORE UPDATE ON mpm.%I FOR EACH ROW EXECUTE FUNCTION y42.setze_geaendert_am()', tabelle);
    RETURN NULL;
END $$;

CREATE TRIGGER matching_tabelle AFTER INSERT ON std.marktplaetze FOR EACH ROW EXECUTE FUNCTION mpm.lege_matching_tabelle_an();

-- ---------------------------------------------------------------- Grunddaten

-- System-Gruppen: ad = Administratoren, be = alle Benutzer, ba = Benutzer mit Ping in der letzten Minute, bn = die uebrigen
INSERT INTO y42.gruppen (name, bemerkung, sys_key) VALUES
    ('Administratoren', 'System-Gruppe: Administratoren des zaltetix-Systems', 'ad'),
    ('Alle Benutzer', 'System-Gruppe: alle Benutzer', 'be'),
    ('Angemeldete Benutzer', 'System-Gruppe: Benutzer, die gerade angemeldet sind', 'ba'),
    ('Nicht angemeldete Benutzer', 'System-Gruppe: Benutzer, die gerade nicht angemeldet sind', 'bn');

-- zaltetix kennt die Steuersaetze 0 = keine Steuer, 1 = 19 %, 2 = 7 % (Artikel.SteuersatzKennung)
INSERT INTO std.steuersaetze (kennung, gueltig_ab, steuersatz) VALUES
    (0, '2007-01-01', 0),
    (1, '2007-01-01', 19),
    (2, '2007-01-01', 7);

