CREATE INDEX idx_JobItems_JobID ON JobItems ([JobID])
--x----x--
CREATE INDEX idx_JobItems_PartID ON JobItems ([PartID])
--x----x--
CREATE INDEX idx_LytParts_LytID ON LytParts ([LytID])
--x----x--
CREATE INDEX idx_LytParts_JobItemID ON LytParts ([JobItemID])
--x----x--
CREATE INDEX idx_Toolings_PartID ON Toolings ([PartID])
