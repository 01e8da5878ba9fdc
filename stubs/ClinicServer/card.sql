-- Stand-in for the clinic's server (the real one can't be had): the patient card's tables and rows (Card.cs).
-- The service catalogue and procedure orders (GET /api/v1/catalog, /api/v1/doc/procedure-orders), and the legacy
-- eTicket diagnoses and prescriptions that the card reads with its own SQL (LoadVisitDxRx, the history tab).

-- ───────────── the service catalogue and procedure orders ─────────────
CREATE TABLE service_catalog (
    id            bigserial PRIMARY KEY,
    clinic_id     bigint NOT NULL,
    name          text NOT NULL,
    category      text NOT NULL DEFAULT '',
    price         numeric(10,2) NOT NULL DEFAULT 0,
    needs_consult bool NOT NULL DEFAULT false,    -- ordered only after a consultation, or with the doctor's reason
    active        bool NOT NULL DEFAULT true
);

CREATE TABLE procedure_orders (
    id              bigserial PRIMARY KEY,
    clinic_id       bigint NOT NULL,
    patient_uid     bigint NOT NULL,
    doctor_uid      bigint NOT NULL,              -- users.id
    status          text NOT NULL DEFAULT 'ordered' CHECK (status IN ('ordered', 'fulfilled', 'cancelled')),
    note            text NOT NULL DEFAULT '',
    override_reason text,                         -- why a consultation item was ordered without one
    created         text NOT NULL,                -- 'yyyy-MM-dd HH:mm:ss'
    fulfilled_at    text,
    cancelled_at    text,
    cancelled_by    bigint,
    cancel_reason   text
);
CREATE INDEX ON procedure_orders (patient_uid);

CREATE TABLE procedure_order_items (
    id                 bigserial PRIMARY KEY,
    order_id           bigint NOT NULL REFERENCES procedure_orders(id) ON DELETE CASCADE,
    catalog_service_id bigint REFERENCES service_catalog(id),   -- NULL: a free-text item
    name               text NOT NULL,
    category           text NOT NULL DEFAULT '',
    qty                numeric(10,2) NOT NULL,
    unit_price         numeric(10,2) NOT NULL
);

INSERT INTO service_catalog (id, clinic_id, name, category, price, needs_consult, active) VALUES
 (1,  1, 'ინტრამუსკულური ინექცია',          'მანიპულაცია',   10, false, true),
 (2,  1, 'ინტრავენური ინფუზია (სისტემა)',    'მანიპულაცია',   25, false, true),
 (3,  1, 'ჭრილობის დამუშავება',              'მანიპულაცია',   20, false, true),
 (4,  1, 'ელექტროკარდიოგრაფია (ეკგ)',        'დიაგნოსტიკა',   30, false, true),
 (5,  1, 'ექოკარდიოგრაფია',                  'დიაგნოსტიკა',   80, true,  true),
 (6,  1, 'მუცლის ღრუს ულტრაბგერა',           'დიაგნოსტიკა',   60, true,  true),
 (7,  1, 'სისხლის საერთო ანალიზი',           'ლაბორატორია',   15, false, true),
 (8,  1, 'ფიზიოთერაპია (1 სეანსი)',          'ფიზიოთერაპია', 35, true,  true),
 (9,  1, 'სამკურნალო მასაჟი (1 სეანსი)',     'ფიზიოთერაპია', 40, true,  true),
 (10, 1, 'ჰოლტერ-მონიტორინგი',               'დიაგნოსტიკა',  120, true,  false),   -- withdrawn: not offered
 (11, 2, 'ინტრამუსკულური ინექცია',          'მანიპულაცია',   12, false, true),
 (12, 2, 'ელექტროკარდიოგრაფია (ეკგ)',        'დიაგნოსტიკა',   35, false, true);
SELECT setval(pg_get_serial_sequence('service_catalog', 'id'), 12);

INSERT INTO procedure_orders (id, clinic_id, patient_uid, doctor_uid, status, note, created, fulfilled_at) VALUES
 (1, 1, 1001, 10, 'fulfilled', 'წნევის კონტროლის ფონზე', '2025-11-14 10:55:00', '2025-11-14 11:20:00'),
 (2, 1, 1004, 10, 'ordered',   '', to_char(CURRENT_DATE - 2, 'YYYY-MM-DD') || ' 13:30:00', NULL);
SELECT setval(pg_get_serial_sequence('procedure_orders', 'id'), 2);

INSERT INTO procedure_order_items (order_id, catalog_service_id, name, category, qty, unit_price) VALUES
 (1, 4, 'ელექტროკარდიოგრაფია (ეკგ)', 'დიაგნოსტიკა', 1, 30),
 (1, 7, 'სისხლის საერთო ანალიზი',    'ლაბორატორია', 1, 15),
 (2, 1, 'ინტრამუსკულური ინექცია',    'მანიპულაცია', 5, 10);

-- ───────────── legacy eTicket diagnoses and prescriptions (read by the card's SQL) ─────────────
-- created: the same text formats as med_values.created ('dd/mm/yyyy HH:MM', 'yyyy-mm-dd_HH:MM', 'yyyy-mm-dd HH:MM')
CREATE TABLE med_diagnoses (
    id          bigserial PRIMARY KEY,
    patient_id  bigint NOT NULL,
    med_case_id bigint,
    created     text,
    icd10_code  text,
    icd10_name  text
);
CREATE INDEX ON med_diagnoses (patient_id);

CREATE TABLE med_prescriptions (
    id          bigserial PRIMARY KEY,
    patient_id  bigint NOT NULL,
    med_case_id bigint,
    created     text,
    medication  text,
    dose        text,
    frequency   text,
    duration    text
);
CREATE INDEX ON med_prescriptions (patient_id);

-- one more legacy visit (5005, patient 1005), the one the tests turn into a record
INSERT INTO visits (id, clinic_id, patient_id, doctor_id, start, doctor, service, med_case_id) VALUES
 (5005, 1, 1005, 10, '21/05/2024 11:00', 'გიორგი ბერიძე', 'თერაპევტის კონსულტაცია', 7005);
SELECT setval(pg_get_serial_sequence('visits', 'id'), (SELECT max(id) FROM visits));

INSERT INTO med_values (patient_id, data_item_id, value, created, med_case_id) VALUES
 (1005, 11, 'წელის ტკივილი დახრისას', '21/05/2024 11:05', 7005),
 (1005, 12, 'პარავერტებრული კუნთების დაჭიმულობა', '21/05/2024 11:10', 7005),
 (1005, 13, 'M54.5 წელის ტკივილი', '21/05/2024 11:12', 7005),
 (1005, 14, 'იბუპროფენი 400 მგ დღეში 3-ჯერ, 5 დღე', '21/05/2024 11:15', 7005);

INSERT INTO med_diagnoses (patient_id, med_case_id, created, icd10_code, icd10_name) VALUES
 (1001, 7001, '14/11/2025 10:42', 'I10',   'ესენციური (პირველადი) ჰიპერტენზია'),
 (1001, 7001, '14/11/2025 10:43', 'E11.9', 'ინსულინდამოუკიდებელი შაქრიანი დიაბეტი გართულებების გარეშე'),
 (1002, 7002, '2026-03-02_12:10', 'J06.9', 'ზედა სასუნთქი გზების მწვავე ინფექცია, დაუზუსტებელი'),
 (1001, 7003, '2026-12-10 09:00', 'I10',   'ესენციური (პირველადი) ჰიპერტენზია'),   -- written the day after the visit
 (1004, 7004, to_char(CURRENT_DATE - 2, 'DD/MM/YYYY') || ' 13:20', 'I11.9', 'ჰიპერტენზიული გულის დაავადება გულის შეგუბებითი უკმარისობის გარეშე'),
 (1005, 7005, '21/05/2024 11:12', 'M54.5', 'წელის ტკივილი');

INSERT INTO med_prescriptions (patient_id, med_case_id, created, medication, dose, frequency, duration) VALUES
 (1001, 7001, '14/11/2025 10:45', 'ამლოდიპინი', '5 მგ', 'დღეში 1-ჯერ', '30 დღე'),
 (1002, 7002, '2026-03-02_12:12', 'პარაცეტამოლი', '500 მგ', 'საჭიროებისას', '5 დღე'),
 (1002, 7002, '2026-03-02_12:12', 'ამოქსიცილინი', '500 მგ', 'დღეში 3-ჯერ', '7 დღე'),
 (1001, 7003, '2026-12-10 09:05', 'ლიზინოპრილი', '10 მგ', 'დღეში 1-ჯერ', '30 დღე'),
 (1004, 7004, to_char(CURRENT_DATE - 2, 'DD/MM/YYYY') || ' 13:25', 'ლიზინოპრილი', '10 მგ', 'დღეში 1-ჯერ', '30 დღე'),
 (1005, 7005, '21/05/2024 11:15', 'იბუპროფენი', '400 მგ', 'დღეში 3-ჯერ', '5 დღე');
