CREATE TABLE Account (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    localId TEXT NOT NULL,
    serverId TEXT,
    profileId INTEGER NOT NULL,
    status INTEGER NOT NULL,
    clientId INTEGER NOT NULL,
    lang TEXT,
    timeZoneOffset INTEGER NOT NULL,
    email TEXT,
    birthday TEXT,
    gender INTEGER NOT NULL,
    advertisable INTEGER NOT NULL,
    registeredAt INTEGER NOT NULL,
    authToken TEXT,
    lastFetch INTEGER NOT NULL,
    syncPhotoCount INTEGER NOT NULL,
    syncPhotoLimit INTEGER NOT NULL
);

CREATE TABLE Client (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    serverId TEXT,
    type TEXT NOT NULL,
    name TEXT,
    model TEXT,
    uniqueDeviceId TEXT
);

CREATE TABLE Profile (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    userServerId TEXT,
    name TEXT,
    nickname TEXT,
    sortKey TEXT NOT NULL,
    blocked INTEGER NOT NULL,
    friend INTEGER NOT NULL,
    imageId TEXT,
    color TEXT,
    localId TEXT NOT NULL,
    lastFetch INTEGER NOT NULL
);

CREATE TABLE ImportSource (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    serverId INTEGER NOT NULL,
    siteType INTEGER NOT NULL,
    serverType TEXT NOT NULL,
    deviceId TEXT,
    path TEXT,
    name TEXT NOT NULL,
    caption TEXT NOT NULL,
    localProperty TEXT,
    clientProperty TEXT,
    clientId INTEGER NOT NULL,
    sortKey TEXT NOT NULL,
    defaultScan INTEGER NOT NULL,
    lastScanDate INTEGER NOT NULL,
    lastFetch INTEGER NOT NULL
);

CREATE TABLE SourceFolder (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    scanType INTEGER NOT NULL,
    serverType TEXT NOT NULL,
    sourceId INTEGER NOT NULL,
    parentId INTEGER NOT NULL,
    serverId INTEGER NOT NULL,
    relativePath TEXT NOT NULL,
    devicePath TEXT NOT NULL,
    serverName TEXT NOT NULL,
    name TEXT,
    sortKey TEXT NOT NULL,
    localProperty TEXT,
    clientProperty TEXT,
    serverPhotoCount INTEGER NOT NULL,
    lastScanDate INTEGER NOT NULL,
    lastSyncDate INTEGER NOT NULL,
    lastFetch INTEGER NOT NULL
);

CREATE TABLE Photo (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    type INTEGER NOT NULL,
    containerId INTEGER NOT NULL,
    serverId INTEGER NOT NULL,
    refId1 INTEGER NOT NULL,
    dateTaken TEXT,
    createdAt TEXT NOT NULL,
    sortKey TEXT,
    movie INTEGER NOT NULL,
    uniqueKey TEXT,
    orientationAdjust INTEGER NOT NULL,
    ownerId INTEGER NOT NULL,
    ownerServerId TEXT,
    pixnailId INTEGER NOT NULL,
    uploadStatus INTEGER NOT NULL,
    uploadDate INTEGER NOT NULL,
    serverRev INTEGER NOT NULL,
    geotag TEXT,
    fileName TEXT,
    clientProperty TEXT,
    idxN1 INTEGER NOT NULL,
    idxS1 TEXT,
    optionS1 TEXT
);

CREATE TABLE Pixnail (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    localId TEXT NOT NULL,
    serverId TEXT,
    infoLevel INTEGER NOT NULL,
    localAvailability INTEGER NOT NULL,
    uploadStatus INTEGER NOT NULL,
    delayedAction INTEGER,
    ownerId INTEGER NOT NULL,
    ownerServerId TEXT,
    dateTaken TEXT,
    fileName TEXT,
    digest TEXT,
    movie INTEGER NOT NULL,
    width INTEGER NOT NULL,
    height INTEGER NOT NULL,
    fileSize INTEGER NOT NULL,
    movieLength INTEGER NOT NULL,
    geotag TEXT,
    exifISOSensitivity INTEGER,
    exifExposureTime TEXT,
    exifFNumber INTEGER,
    exifFlash INTEGER,
    exifAutoWhiteBalance INTEGER,
    exifExposureBiasValue TEXT,
    exifCameraMakerName TEXT,
    exifCameraModel TEXT,
    exifFocalLength TEXT,
    createdAt INTEGER NOT NULL,
    serverImportedAt INTEGER NOT NULL,
    importClientType TEXT,
    importClientName TEXT,
    importSourceType TEXT,
    importSourceName TEXT,
    importSourcePath TEXT,
    clientProperty TEXT
);

CREATE TABLE SyncData (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    groupType INTEGER NOT NULL,
    groupId INTEGER NOT NULL,
    opType INTEGER NOT NULL,
    status INTEGER NOT NULL,
    dataId INTEGER NOT NULL,
    numExec INTEGER NOT NULL,
    firstExec INTEGER NOT NULL,
    lastExec INTEGER NOT NULL,
    data TEXT
);

CREATE TABLE DelayedTask (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    type INTEGER NOT NULL,
    schedule INTEGER NOT NULL,
    searchKey TEXT,
    data1 TEXT,
    data2 TEXT,
    retry INTEGER NOT NULL
);

CREATE TABLE InvalidFile (
    sysId INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    accountId INTEGER NOT NULL,
    sourceId INTEGER NOT NULL,
    uri TEXT NOT NULL,
    fileDate INTEGER NOT NULL,
    retry INTEGER NOT NULL,
    lastCheck INTEGER NOT NULL
);
