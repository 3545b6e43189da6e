-- V_2 to V_3: the mode of an error. Existing rows get NONE (0), which adds
-- nothing to the ERROR hash, so they keep verifying.
ALTER TABLE ERRORS ADD COLUMN IF NOT EXISTS EMODE INT NOT NULL AFTER ENOTE;
