-- V_1 to V_2: the hash columns of the two tables that V_2 rehashes take a
-- full SHA-256 hex string.
ALTER TABLE FRIDGES MODIFY FHASH VARCHAR(64) NOT NULL DEFAULT '';
ALTER TABLE PROFILES MODIFY PHASH VARCHAR(64) NOT NULL DEFAULT '';
