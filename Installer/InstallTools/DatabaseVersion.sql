-- Where a database records its version: ConfigureSQL.IsCurrentVersionLessThanExpected reads the
-- highest Version in this table, and runs the upgrade script when it is below the expected one.
CREATE TABLE dbo.DatabaseVersion (Version float NOT NULL);
