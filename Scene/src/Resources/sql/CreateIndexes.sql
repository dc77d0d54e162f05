CREATE INDEX IX_Client_serverId ON Client (serverId);

CREATE INDEX IX_Profile_userServerId ON Profile (userServerId);

CREATE INDEX IX_ImportSource_clientId ON ImportSource (clientId);
CREATE INDEX IX_ImportSource_deviceId ON ImportSource (deviceId);

CREATE INDEX IX_SourceFolder_sourceId ON SourceFolder (sourceId);
CREATE INDEX IX_SourceFolder_parentId ON SourceFolder (parentId);

CREATE INDEX IX_Photo_containerId ON Photo (containerId);
CREATE INDEX IX_Photo_refId1 ON Photo (refId1);
CREATE INDEX IX_Photo_pixnailId ON Photo (pixnailId);

CREATE INDEX IX_Pixnail_serverId ON Pixnail (serverId);
CREATE INDEX IX_Pixnail_digest ON Pixnail (digest);
CREATE INDEX IX_Pixnail_delayedAction ON Pixnail (delayedAction);

CREATE INDEX IX_SyncData_group ON SyncData (groupType, groupId, opType);

CREATE INDEX IX_DelayedTask_searchKey ON DelayedTask (searchKey);
CREATE INDEX IX_DelayedTask_schedule ON DelayedTask (schedule);
