-- V_3 to V_4: when a recording was received. RECORDING hashes it from V_4 on,
-- only when set, so existing rows (NULL) keep verifying.
ALTER TABLE RECORDINGS ADD COLUMN IF NOT EXISTS RRECEIVED DATETIME(6) NULL AFTER RFID;
