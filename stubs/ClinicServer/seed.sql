-- Stand-in for the clinic's server (the real one can't be had): the least data to sign in and try each job.
-- Ids: staff 10-15, patients 1001-1006 (one id space: persons.user_id and users.id never collide,
-- except person 15, the cashier's own patient card, is_employee = 1).

-- ───────────── clinics ─────────────
INSERT INTO clinics (id, name, slug, profile, logo, nav_background) VALUES
(1, 'კლინიკა ვალმერექსი', 'valmerex', '{
  "title": "კლინიკა ვალმერექსი", "legalName": "შპს ვალმერექსი", "consentEntity": "შპს ვალმერექსი (ს/კ 405000001)",
  "rcpPrefix": "VX", "mentalLabel": "ფსიქიკური ჯანმრთელობის ცენტრი", "address": "თბილისი, ილია ჭავჭავაძის გამზ. 10",
  "phone": "+995 32 200 00 01",
  "qrPay": true, "signatureRequired": true, "idDocWarn": true, "rcpUnsignedNote": true, "queue": true, "visitTypes": true,
  "procedurePicker": true, "canDeleteServices": false, "coDoctorForce": false, "passes": true, "shop": false,
  "depositTopup": true, "kasaStaffSheet": false, "payersV2": true, "balanceV2": true, "canAdjustPasses": false,
  "canAdjustBalance": false, "canEditPayers": true, "referrals": true,
  "freeFollowupDays": 7, "balanceOwnDays": 30, "balanceRefundDays": 14, "balanceFunderMax": 500,
  "passGraceDays": 3, "passExtendDays": 7, "passReturnDays": 1, "foreignMultiplier": 1.5 }',
 decode('iVBORw0KGgoAAAANSUhEUgAAADAAAAAwCAIAAADYYG7QAAAAq0lEQVR42u3YPQrAIAwF4HeInrMn8bCdSjc7FByslfxIjfAkmxC/SZKH47xCFQgiaA5o29NTuXXK7R+g8pgEZGDBTJGDVCx4NCqQ0AQzxQCSsODR2EB9EzwaM6hjWgckaeoBfZng0ThBTdMKIHk7P+htCg9S9RoCqkwEaUF5xiGIIIJmgvgxLgfi+JE4wg4Bhds6uCguuttHTD8i5kNBE7SIGWPQFJbBOUFV3Wzov5z5nydKAAAAAElFTkSuQmCC', 'base64'),
 decode('iVBORw0KGgoAAAANSUhEUgAAAAgAAAEACAIAAAABSaAFAAAA+UlEQVR42tXJR1ICARBAUY6AYEAF3EoQRbJMIAooIEEB5f738AJ/etVVXV31di+VfgxQyl2ESIhSiGzjohQh1ShHSDdiZByVGCVHpjJA7qI6RN4iWx0hIZ5GyDrGSDVqY6QZl7UJMo7nCZJiirzF1cs78hczJER9hmzjuj5HqvE6R7qxQMbRWKDkuGl8IHfR/ETeItdcIiFaS2QdK6Qa7RXSjNv2GhlHZ42k+ELe4q67Qf5ii4TobZFt3Pd2SDXedkg39sg4+nuUHPn+N3IXwQ/yFoXggIQID8g6jkg1oiPSjGJ0QsYRn5AUv8hbPAz+kL84IyGGZ2Qa/zQtuq3WK61qAAAAAElFTkSuQmCC', 'base64')),
(2, 'ვალმერექსი — ფილიალი', 'valmerex-filiali', '{
  "title": "ვალმერექსი — ფილიალი", "legalName": "შპს ვალმერექსი", "consentEntity": "შპს ვალმერექსი, ფილიალი (ს/კ 405000001)",
  "rcpPrefix": "VF", "mentalLabel": "ფსიქიკური ჯანმრთელობა", "address": "ბათუმი, რუსთაველის ქ. 5",
  "phone": "+995 422 20 00 02",
  "qrPay": false, "signatureRequired": false, "idDocWarn": false, "rcpUnsignedNote": false, "queue": false, "visitTypes": false,
  "procedurePicker": false, "canDeleteServices": true, "coDoctorForce": false, "passes": false, "shop": false,
  "depositTopup": false, "kasaStaffSheet": true, "payersV2": false, "balanceV2": false, "canAdjustPasses": false,
  "canAdjustBalance": true, "canEditPayers": false, "referrals": false,
  "freeFollowupDays": 10, "balanceOwnDays": 0, "balanceRefundDays": 0, "balanceFunderMax": 0,
  "passGraceDays": 3, "passExtendDays": 7, "passReturnDays": 1, "foreignMultiplier": 1.2 }', NULL, NULL);

-- ───────────── staff (passwords: bcrypt) ─────────────
INSERT INTO users (id, username, pw_hash, full_name, role, is_super, otp_enabled, phone, must_change_password, modules)
SELECT id, username, crypt(pwd, gen_salt('bf', 8)), full_name, role, is_super, otp, phone, must_change, modules::jsonb
FROM (VALUES
 (10, 'doctor',    'doctor123',    'გიორგი ბერიძე',    'doctor',  false, false, '599100010', false, NULL),
 (11, 'otpdoc',    'otpdoc123',    'ნანა კაპანაძე',    'doctor',  false, true,  '599123412', false, NULL),
 (12, 'twoclinic', 'twoclinic123', 'დავით ლომიძე',     'doctor',  false, false, '599100012', false, NULL),
 (13, 'admin',     'admin123',     'თამარ ჯაფარიძე',   'admin',   true,  false, '599100013', false, NULL),
 (14, 'newdoc',    'newdoc123',    'ლევან გელაშვილი',  'doctor',  false, false, '599100014', true,  NULL),
 (15, 'cashier',   'cashier123',   'ეკა მაისურაძე',    'cashier', false, false, '599100015', false, '["reception","salaro"]')
) v(id, username, pwd, full_name, role, is_super, otp, phone, must_change, modules);

INSERT INTO user_clinics (user_id, clinic_id) VALUES (10,1), (11,1), (12,1), (12,2), (13,1), (14,1), (15,1);

-- ───────────── patients ─────────────
INSERT INTO persons (user_id, clinic_id, full_name, pid, dob, gender, phone, address, is_employee) VALUES
 (1001, 1, 'ანა წიკლაური',     '01001012345', '1985-03-14', '2', '555100101', 'თბილისი, ვაჟა-ფშაველას გამზ. 12', 0),
 (1002, 1, 'ლაშა ხარაიშვილი',  '01008034567', '1979-11-02', '1', '555100102', 'თბილისი, პეკინის ქ. 7', 0),
 (1003, 1, 'მარიამ ნოზაძე',    '01024056789', '1992-06-21', '2', '555100103', 'რუსთავი, მეგობრობის გამზ. 3', 0),
 (1004, 1, 'ზურაბ გოგოლაძე',   '01017078901', '1958-01-30', '1', '555100104', NULL, 0),
 (1005, 1, 'სალომე ქავთარაძე', '01030090123', '2015-09-09', '2', '555100105', 'თბილისი, ყაზბეგის გამზ. 20', 0),
 (1006, 2, 'ირაკლი მესხი',     '61001011111', '1988-12-01', '1', '555100106', 'ბათუმი, გორგილაძის ქ. 40', 0),
 (15,   1, 'ეკა მაისურაძე',    '01005022222', '1990-04-18', '2', '599100015', 'თბილისი, წერეთლის გამზ. 1', 1);

-- ───────────── the doctors' week ─────────────
INSERT INTO doctor_schedule (doctor_id, weekday, hour_from, hour_to, slot_min)
SELECT d, w, '09:00', '17:00', 20 FROM (VALUES (10), (12)) ds(d) CROSS JOIN generate_series(1, 5) w;

INSERT INTO appointments (id, clinic_id, doctor_id, patient_id, start_ts, status, lead_name, source) VALUES
 (3001, 1, 10, 1001, '2026-12-07 09:00', 'done',     NULL, 'online'),
 (3002, 1, 10, 1002, '2026-12-07 09:20', 'arrived',  NULL, 'reception'),
 (3003, 1, 10, 1003, '2026-12-07 10:00', 'booked',   NULL, 'callcenter'),
 (3004, 1, 10, 1004, '2026-12-08 11:00', 'no_show',  NULL, 'reception'),
 (3005, 1, 10, NULL, '2026-12-09 09:40', 'booked',   'ნიკა ბაქრაძე', 'online'),
 (3006, 1, 10, 1005, '2026-12-10 14:00', 'canceled', NULL, 'callcenter'),
 (3007, 1, 10, 1001, '2026-12-11 10:20', 'booked',   NULL, 'reception'),
 (3008, 2, 12, 1006, '2026-12-08 12:00', 'booked',   NULL, 'online');
-- this week, whenever the server is started
INSERT INTO appointments (id, clinic_id, doctor_id, patient_id, start_ts, status, lead_name, source) VALUES
 (3101, 1, 10, 1001, to_char(CURRENT_DATE,     'YYYY-MM-DD') || ' 09:00', 'arrived',  NULL, 'reception'),
 (3102, 1, 10, 1002, to_char(CURRENT_DATE,     'YYYY-MM-DD') || ' 09:20', 'booked',   NULL, 'online'),
 (3103, 1, 10, 1003, to_char(CURRENT_DATE,     'YYYY-MM-DD') || ' 10:00', 'booked',   NULL, 'callcenter'),
 (3104, 1, 10, NULL, to_char(CURRENT_DATE,     'YYYY-MM-DD') || ' 11:00', 'booked',   'ნიკა ბაქრაძე', 'callcenter'),
 (3105, 1, 10, 1004, to_char(CURRENT_DATE - 1, 'YYYY-MM-DD') || ' 12:00', 'done',     NULL, 'reception'),
 (3106, 1, 10, 1005, to_char(CURRENT_DATE - 1, 'YYYY-MM-DD') || ' 12:20', 'no_show',  NULL, 'online'),
 (3107, 1, 10, 1003, to_char(CURRENT_DATE + 1, 'YYYY-MM-DD') || ' 10:00', 'booked',   NULL, 'online'),
 (3108, 1, 10, 1002, to_char(CURRENT_DATE + 2, 'YYYY-MM-DD') || ' 15:20', 'canceled', NULL, 'reception'),
 (3109, 1, 12, 1004, to_char(CURRENT_DATE,     'YYYY-MM-DD') || ' 13:00', 'booked',   NULL, 'reception');
SELECT setval(pg_get_serial_sequence('appointments', 'id'), (SELECT max(id) FROM appointments));

-- ───────────── legacy eTicket visits and their form values ─────────────
INSERT INTO visits (id, clinic_id, patient_id, doctor_id, start, doctor, service, med_case_id) VALUES
 (5001, 1, 1001, 10, '14/11/2025 10:30', 'გიორგი ბერიძე', 'თერაპევტის კონსულტაცია', 7001),
 (5002, 1, 1002, 10, '02/03/2026 12:00', 'გიორგი ბერიძე', 'თერაპევტის განმეორებითი კონსულტაცია', 7002),
 (5003, 1, 1001, 10, '09/12/2026 16:00', 'გიორგი ბერიძე', 'თერაპევტის კონსულტაცია', 7003),
 (5004, 1, 1004, 10, to_char(CURRENT_DATE - 2, 'DD/MM/YYYY') || ' 13:00', 'გიორგი ბერიძე', 'ექოკარდიოგრაფია', 7004);
SELECT setval(pg_get_serial_sequence('visits', 'id'), (SELECT max(id) FROM visits));

INSERT INTO med_files (id, name) VALUES (1, 'ამბულატორიული გასინჯვის ფურცელი IV-200-5/ა'), (2, 'ფორმა IV-100/ა');
INSERT INTO med_items (id, name, file_id) VALUES
 (11, 'ჩივილები', 1), (12, 'ობიექტური მონაცემები', 1), (13, 'დიაგნოზი', 1), (14, 'დანიშნულება', 1), (15, 'ჰოსპიტალიზაცია', 1),
 (21, 'ცნობის მიზანი', 2), (22, 'დასკვნა', 2);
SELECT setval(pg_get_serial_sequence('med_files', 'id'), 2), setval(pg_get_serial_sequence('med_items', 'id'), 22);

INSERT INTO med_values (patient_id, data_item_id, value, created, med_case_id) VALUES
 (1001, 11, 'თავის ტკივილი, სისუსტე, თავბრუსხვევა', '14/11/2025 10:35', 7001),
 (1001, 12, 'არტერიული წნევა 150/95, პულსი 82', '14/11/2025 10:40', 7001),
 (1001, 13, 'I10 ესენციური (პირველადი) ჰიპერტენზია', '14/11/2025 10:42', 7001),
 (1001, 14, '{\rtf1\ansi\deff0 ამლოდიპინი 5 მგ დღეში ერთხელ\par წნევის კონტროლი\par}', '14/11/2025 10:45', 7001),
 (1001, 15, 'False', '14/11/2025 10:45', 7001),
 (1002, 11, 'ხველა, ტემპერატურა 37.8', '2026-03-02_12:05', 7002),
 (1002, 13, 'J06.9 ზედა სასუნთქი გზების მწვავე ინფექცია', '2026-03-02_12:10', 7002),
 (1001, 21, 'სამსახურში წარსადგენად', '2025-11-20 09:15', NULL),
 (1001, 22, 'ჯანმრთელია, შეზღუდვა არ აქვს', '2025-11-20 09:20', NULL),
 (1004, 11, 'ქოშინი ფიზიკური დატვირთვისას', to_char(CURRENT_DATE - 2, 'DD/MM/YYYY') || ' 13:10', 7004);

-- ───────────── the doctor's records (practice stats S3/S4) ─────────────
INSERT INTO doc_records (id, doctor_uid, patient_uid, visit_id, appointment_id, status, created_at, complaints, anamnesis,
                         objective, conclusion, recommendation, case_type, v_bp, v_pulse, v_temp, signed_at, outcome) VALUES
 (1, 10, 1001, 5001, NULL, 'signed', '2025-11-14 10:50:00', 'თავის ტკივილი', 'ჰიპერტენზია 3 წელია', 'წნევა 150/95',
  'არტერიული ჰიპერტენზია', 'ამლოდიპინი, წნევის დღიური', 'გეგმიური', '150/95', '82', '36.6', '2025-11-14 11:00:00', 'გაუმჯობესება'),
 (2, 10, 1002, NULL, 3002, 'draft', '2026-12-07 09:30:00', 'ხველა', '', '', 'ზედა სასუნთქი გზების ინფექცია', 'დალევა, დასვენება',
  'პირველადი', '120/80', '90', '37.8', NULL, NULL),
 (3, 10, 1003, NULL, 3103, 'signed', to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:15:00', 'თავის ტკივილი', '', 'წნევა 145/90',
  'არტერიული ჰიპერტენზია', 'ამლოდიპინი', 'პირველადი', '145/90', '76', '36.7', to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:30:00', NULL);
SELECT setval(pg_get_serial_sequence('doc_records', 'id'), 3);

INSERT INTO doc_record_dx (record_id, icd10_code, icd10_name, is_primary) VALUES
 (1, 'I10', 'ესენციური (პირველადი) ჰიპერტენზია', true),
 (1, 'E11.9', 'ინსულინდამოუკიდებელი შაქრიანი დიაბეტი გართულებების გარეშე', false),
 (2, 'J06.9', 'ზედა სასუნთქი გზების მწვავე ინფექცია, დაუზუსტებელი', true),
 (3, 'I10', 'ესენციური (პირველადი) ჰიპერტენზია', true);

INSERT INTO doc_record_rx (record_id, medication, dose, frequency, duration, qty, schedule, moh_product_id, moh_status, moh_recipe_no) VALUES
 (1, 'ამლოდიპინი', '5 მგ', 'დღეში 1-ჯერ', '30 დღე', '1', '{"u":"ტაბ.","p":30,"s":[{"q":1,"d":30,"n":1,"w":"დილით"}]}', 101, 'sent', 'RX-2025-000123'),
 (1, 'მეტფორმინი', '500 მგ', 'დღეში 2-ჯერ', '30 დღე', '2', NULL, 104, NULL, NULL),
 (2, 'პარაცეტამოლი', '500 მგ', 'საჭიროებისას', '5 დღე', '1', NULL, 102, NULL, NULL),
 (3, 'ამლოდიპინი', '5 მგ', 'დღეში 1-ჯერ', '30 დღე', '1', NULL, 101, NULL, NULL);

-- ───────────── documents known from the eTicket system (not in the file storage) ─────────────
INSERT INTO documents (user_id, clinic_id, created, category, doc_type, file_name, file_path, form_type, doc_id) VALUES
 (1001, 1, '2025-11-14 10:20:00', 'ფაილი', 'id_front', 'id_front_1001.jpg', 'etk/1001/id_front_1001.jpg', '', NULL),
 (1001, 1, '2025-11-20 09:30:00', 'ცნობა', 'ფორმა IV-100/ა', 'form100_1001.pdf', 'etk/1001/form100_1001.pdf', 'iv100', NULL);
UPDATE documents SET doc_id = id;

-- ───────────── drugs and ICD-10 ─────────────
INSERT INTO drugs (product_id, geo_name, eng_name, generic, issuance, active, manufacturer, is_local, is_edited, dose, form, alias) VALUES
 (101, 'ამლოდიპინი',   'Amlodipine',  'amlodipine',    'II ჯგუფი (რეცეპტით)', 1, 'Gedeon Richter', 0, 0, '5 მგ',   'ტაბლეტი',   'ნორვასკი'),
 (102, 'პარაცეტამოლი', 'Paracetamol', 'paracetamol',   'III ჯგუფი (ურეცეპტოდ)', 1, 'GMP',          1, 0, '500 მგ', 'ტაბლეტი',   'პანადოლი'),
 (103, 'იბუპროფენი',   'Ibuprofen',   'ibuprofen',     'III ჯგუფი (ურეცეპტოდ)', 1, 'Berlin-Chemie', 0, 1, '400 მგ', 'ტაბლეტი',   'ნუროფენი'),
 (104, 'მეტფორმინი',   'Metformin',   'metformin',     'II ჯგუფი (რეცეპტით)', 1, 'Merck',         0, 0, '500 მგ', 'ტაბლეტი',   'სიოფორი'),
 (105, 'ამოქსიცილინი', 'Amoxicillin', 'amoxicillin',   'II ჯგუფი (რეცეპტით)', 1, 'Sandoz',        0, 0, '500 მგ', 'კაფსულა',   'ამოქსილი'),
 (106, 'ლიზინოპრილი',  'Lisinopril',  'lisinopril',    'II ჯგუფი (რეცეპტით)', 1, 'Aversi',        0, 0, '10 მგ',  'ტაბლეტი',   'დიროტონი'),
 (107, 'ომეპრაზოლი',   'Omeprazole',  'omeprazole',    'III ჯგუფი (ურეცეპტოდ)', 1, 'KRKA',         0, 0, '20 მგ',  'კაფსულა',   'ომეზი'),
 (108, 'ანალგინი',     'Analgin',     'metamizole',    'III ჯგუფი (ურეცეპტოდ)', 0, 'Sopharma',     0, 0, '500 მგ', 'ტაბლეტი',   'მეტამიზოლი');

INSERT INTO icd10 (code, name) VALUES
 ('I10',   'ესენციური (პირველადი) ჰიპერტენზია'),
 ('I11.9', 'ჰიპერტენზიული გულის დაავადება გულის შეგუბებითი უკმარისობის გარეშე'),
 ('I25.1', 'გულის ათეროსკლეროზული დაავადება'),
 ('E11.9', 'ინსულინდამოუკიდებელი შაქრიანი დიაბეტი გართულებების გარეშე'),
 ('E66.9', 'სიმსუქნე, დაუზუსტებელი'),
 ('E78.0', 'სუფთა ჰიპერქოლესტერინემია'),
 ('J06.9', 'ზედა სასუნთქი გზების მწვავე ინფექცია, დაუზუსტებელი'),
 ('J20.9', 'მწვავე ბრონქიტი, დაუზუსტებელი'),
 ('J45.9', 'ასთმა, დაუზუსტებელი'),
 ('K21.9', 'გასტროეზოფაგური რეფლუქსი ეზოფაგიტის გარეშე'),
 ('K29.7', 'გასტრიტი, დაუზუსტებელი'),
 ('M54.5', 'წელის ტკივილი'),
 ('N39.0', 'საშარდე გზების ინფექცია, ლოკალიზაციის დაუზუსტებლად'),
 ('R51',   'თავის ტკივილი'),
 ('Z00.0', 'ზოგადი სამედიცინო გასინჯვა');

-- ───────────── updates: no row for channel 'doc' (the doctor app is never offered an update) ─────────────
INSERT INTO app_versions (channel, version, url, sha256, notes, mandatory) VALUES
 ('stable', '1.0.0', '', '', 'სარეგისტრაციო პროგრამის საწყისი ვერსია', false);
