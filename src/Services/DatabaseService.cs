/*
 * Stores monitored devices, website monitors, metrics, alerts and monitor checks in a local SQLite
 * file, opening a new connection for each call. Initialise must run first: it creates or upgrades
 * the schema and starts one background loop per process. That loop rolls raw Metrics and
 * MonitorChecks rows older than a retention cutoff into hourly summary tables, then deletes the
 * raw rows. The history, summary and incident queries combine the remaining raw rows with those
 * hourly rows, so their results do not depend on whether maintenance has run yet. All timestamps
 * are stored as text and compared as text.
 */
using Microsoft.Data.Sqlite; using WelraLin.Models;
namespace WelraLin.Services;
public sealed class DatabaseService
{
 /// <summary>
 /// The constructor creates the per-user data folder, which does nothing if it already exists, so
 /// the SQLite file can be created inside it on first open. Every method builds its connection from
 /// cs.
 /// </summary>
 readonly string cs; public string DatabasePath {get;} public DatabaseService(){var dir=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelraLin");System.IO.Directory.CreateDirectory(dir);DatabasePath=System.IO.Path.Combine(dir,"welralin.db");cs="Data Source="+DatabasePath;}
 /// <summary>
 /// Every statement uses IF NOT EXISTS, so Initialise can run at each start without touching
 /// existing data. The (DeviceId, CheckedAt DESC) index serves the per-device history queries.
 /// </summary>
 public void Initialise(){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS Devices(Id INTEGER PRIMARY KEY AUTOINCREMENT,Name TEXT NOT NULL,Host TEXT NOT NULL,Port INTEGER NOT NULL,Username TEXT NOT NULL,EncryptedPassword TEXT NOT NULL);CREATE TABLE IF NOT EXISTS Metrics(Id INTEGER PRIMARY KEY AUTOINCREMENT,DeviceId INTEGER NOT NULL,CheckedAt TEXT NOT NULL,Cpu REAL NOT NULL,Memory REAL NOT NULL,Disk REAL NOT NULL,Uptime TEXT NOT NULL);CREATE TABLE IF NOT EXISTS Alerts(Id INTEGER PRIMARY KEY AUTOINCREMENT,DeviceId INTEGER NOT NULL,CreatedAt TEXT NOT NULL,Severity TEXT NOT NULL,Message TEXT NOT NULL);CREATE INDEX IF NOT EXISTS IX_Metrics_Device_CheckedAt ON Metrics(DeviceId,CheckedAt DESC);CREATE TABLE IF NOT EXISTS MonitorChecks(Id INTEGER PRIMARY KEY AUTOINCREMENT,MonitorType TEXT NOT NULL,MonitorId INTEGER NOT NULL,CheckedAt TEXT NOT NULL,Status TEXT NOT NULL,ResponseMs INTEGER NOT NULL DEFAULT 0);CREATE INDEX IF NOT EXISTS IX_MonitorChecks_Target_CheckedAt ON MonitorChecks(MonitorType,MonitorId,CheckedAt DESC);";cmd.ExecuteNonQuery();
// The hourly roll-up tables have composite primary keys so that maintenance can merge into an
// existing hour with ON CONFLICT. The CheckedAt-only indexes serve the cutoff filters and deletes.
using var maint=c.CreateCommand(); maint.CommandText="CREATE TABLE IF NOT EXISTS MetricHours(DeviceId INTEGER NOT NULL, Hour TEXT NOT NULL, Samples INTEGER NOT NULL, CpuSum REAL NOT NULL, MemorySum REAL NOT NULL, DiskSum REAL NOT NULL, CpuPeak REAL NOT NULL, PRIMARY KEY(DeviceId,Hour));\nCREATE TABLE IF NOT EXISTS CheckHours(MonitorType TEXT NOT NULL, MonitorId INTEGER NOT NULL, Hour TEXT NOT NULL, Samples INTEGER NOT NULL, Available INTEGER NOT NULL, ResponseSum REAL NOT NULL, ResponseCount INTEGER NOT NULL, Incidents INTEGER NOT NULL, PRIMARY KEY(MonitorType,MonitorId,Hour));\nCREATE INDEX IF NOT EXISTS IX_Metrics_CheckedAt ON Metrics(CheckedAt);\nCREATE INDEX IF NOT EXISTS IX_MonitorChecks_CheckedAt ON MonitorChecks(CheckedAt);";maint.ExecuteNonQuery();
 // The static flag is swapped atomically, so only the first Initialise call in the process starts
 // the maintenance loop. This holds even with several DatabaseService instances or repeated calls.
 if(Interlocked.Exchange(ref maintenanceStarted,1)==0)_=Task.Run(MaintenanceLoopAsync);
// These calls bring Devices tables created without these columns up to the current shape;
// AddColumn skips any column that is already present. The defaults fill existing rows, so the NOT
// NULL reads in GetDevices succeed.
AddColumn(c,"Devices","ServiceName","TEXT NOT NULL DEFAULT ''");AddColumn(c,"Devices","TcpPort","INTEGER NOT NULL DEFAULT 0");AddColumn(c,"Devices","WebsiteUrl","TEXT NOT NULL DEFAULT ''");AddColumn(c,"Devices","DeviceType","TEXT NOT NULL DEFAULT 'Linux'");
using var wm=c.CreateCommand();wm.CommandText="CREATE TABLE IF NOT EXISTS WebsiteMonitors(Id INTEGER PRIMARY KEY AUTOINCREMENT,Name TEXT NOT NULL,Url TEXT NOT NULL);";wm.ExecuteNonQuery();
// Moves each device's non-empty WebsiteUrl into WebsiteMonitors under the name "<device name>
// Website", skipping URLs already present there. It then blanks the column, so a second run finds
// nothing to copy.
using var mig=c.CreateCommand();mig.CommandText="INSERT INTO WebsiteMonitors(Name,Url) SELECT Name || ' Website',WebsiteUrl FROM Devices d WHERE WebsiteUrl<>'' AND NOT EXISTS(SELECT 1 FROM WebsiteMonitors w WHERE w.Url=d.WebsiteUrl); UPDATE Devices SET WebsiteUrl='' WHERE WebsiteUrl<>'';";mig.ExecuteNonQuery();}
 static void AddColumn(SqliteConnection c,string table,string column,string definition){using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA table_info("+table+")";using var r=cmd.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase))return;r.Close();using var alter=c.CreateCommand();alter.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition}";alter.ExecuteNonQuery();}
 /// <summary>
 /// Rows come back sorted by Name. Every column read here is NOT NULL in the schema, so the typed
 /// getters need no null checks.
 /// </summary>
 public List<Device> GetDevices(){var l=new List<Device>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,Name,Host,Port,Username,EncryptedPassword,ServiceName,TcpPort,WebsiteUrl,DeviceType FROM Devices ORDER BY Name";using var r=cmd.ExecuteReader();while(r.Read())l.Add(new(){Id=r.GetInt64(0),Name=r.GetString(1),Host=r.GetString(2),Port=r.GetInt32(3),Username=r.GetString(4),EncryptedPassword=r.GetString(5),ServiceName=r.GetString(6),TcpPort=r.GetInt32(7),WebsiteUrl=r.GetString(8),DeviceType=r.GetString(9)});return l;}
 /// <summary>
 /// WebsiteUrl is always written as an empty string because website URLs live in WebsiteMonitors.
 /// The trailing last_insert_rowid() makes ExecuteScalar return the new row's Id.
 /// </summary>
 public long AddDevice(Device d){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO Devices(Name,Host,Port,Username,EncryptedPassword,ServiceName,TcpPort,WebsiteUrl,DeviceType) VALUES($n,$h,$p,$u,$pw,$s,$tp,'',$dt); SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("$n",d.Name);cmd.Parameters.AddWithValue("$h",d.Host);cmd.Parameters.AddWithValue("$p",d.Port);cmd.Parameters.AddWithValue("$u",d.Username);cmd.Parameters.AddWithValue("$pw",d.EncryptedPassword);cmd.Parameters.AddWithValue("$s",d.ServiceName);cmd.Parameters.AddWithValue("$tp",d.TcpPort);cmd.Parameters.AddWithValue("$dt",d.DeviceType);return (long)(cmd.ExecuteScalar()??0L);}
/// <summary>
/// All inserts share one transaction, so either the whole list is stored or none of it. Each Device
/// object gets its new Id written back in place, in list order.
/// </summary>
public void AddDevicesBatch(IReadOnlyList<Device> devices){using var c=new SqliteConnection(cs);c.Open();using var tx=c.BeginTransaction();foreach(var d in devices){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO Devices(Name,Host,Port,Username,EncryptedPassword,ServiceName,TcpPort,WebsiteUrl,DeviceType) VALUES($n,$h,$p,$u,$pw,$s,$tp,'',$dt); SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("$n",d.Name);cmd.Parameters.AddWithValue("$h",d.Host);cmd.Parameters.AddWithValue("$p",d.Port);cmd.Parameters.AddWithValue("$u",d.Username);cmd.Parameters.AddWithValue("$pw",d.EncryptedPassword);cmd.Parameters.AddWithValue("$s",d.ServiceName);cmd.Parameters.AddWithValue("$tp",d.TcpPort);cmd.Parameters.AddWithValue("$dt",d.DeviceType);d.Id=(long)(cmd.ExecuteScalar()??0L);}tx.Commit();}
 /// <summary>
 /// Matches on Id and overwrites every editable column. WebsiteUrl is not among them, so it keeps
 /// the empty value set at insert. An Id with no row changes nothing.
 /// </summary>
 public void UpdateDevice(Device d){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE Devices SET Name=$n,Host=$h,Port=$p,Username=$u,EncryptedPassword=$pw,ServiceName=$s,TcpPort=$tp,DeviceType=$dt WHERE Id=$id";cmd.Parameters.AddWithValue("$n",d.Name);cmd.Parameters.AddWithValue("$h",d.Host);cmd.Parameters.AddWithValue("$p",d.Port);cmd.Parameters.AddWithValue("$u",d.Username);cmd.Parameters.AddWithValue("$pw",d.EncryptedPassword);cmd.Parameters.AddWithValue("$s",d.ServiceName);cmd.Parameters.AddWithValue("$tp",d.TcpPort);cmd.Parameters.AddWithValue("$dt",d.DeviceType);cmd.Parameters.AddWithValue("$id",d.Id);cmd.ExecuteNonQuery();}
 /// <summary>
 /// The LEFT JOIN keeps alerts whose device row is missing and labels them 'Device'. A CreatedAt
 /// that does not parse becomes DateTime.MinValue rather than throwing.
 /// </summary>
 public List<AlertRecord> GetAlerts(int limit=500){var l=new List<AlertRecord>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT a.Id,a.DeviceId,a.CreatedAt,a.Severity,a.Message,COALESCE(d.Name,'Device')\n                          FROM Alerts a LEFT JOIN Devices d ON d.Id=a.DeviceId\n                          ORDER BY a.CreatedAt DESC LIMIT $l";cmd.Parameters.AddWithValue("$l",limit);using var r=cmd.ExecuteReader();while(r.Read())l.Add(new(){Id=r.GetInt64(0),DeviceId=r.GetInt64(1),CreatedAt=DateTime.TryParse(r.GetString(2),out var t)?t:DateTime.MinValue,Severity=r.GetString(3),Message=r.GetString(4),DeviceName=r.GetString(5)});return l;}
 public void ClearAlerts(){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM Alerts";cmd.ExecuteNonQuery();}
 /// <summary>
 /// Raw samples and hourly averages are merged into one series ordered by timestamp text. Each hour
 /// appears at its start time, as the sums divided by Samples. Example: Samples 12 and CpuSum 300
 /// gives 25% CPU. An hour row counts only if its start is at or after since, compared as text.
 /// </summary>
 public List<MetricPoint> GetHistorySince(long id,DateTime since){var l=new List<MetricPoint>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT CheckedAt,Cpu,Memory,Disk FROM Metrics WHERE DeviceId=$d AND CheckedAt >= $s\nUNION ALL\nSELECT Hour, CpuSum/Samples, MemorySum/Samples, DiskSum/Samples\nFROM MetricHours WHERE DeviceId=$d AND Hour >= $s\nORDER BY 1";cmd.Parameters.AddWithValue("$d",id);cmd.Parameters.AddWithValue("$s",since.ToString("O"));using var r=cmd.ExecuteReader();while(r.Read())l.Add(new(){CheckedAt=DateTime.Parse(r.GetString(0)),CpuPercent=r.GetDouble(1),MemoryPercent=r.GetDouble(2),DiskPercent=r.GetDouble(3)});return l;}
 /// <summary>
 /// One transaction removes the device's metrics, alerts and hourly metrics, its checks, and
 /// finally the device itself. A failure part way therefore leaves every row in place.
 /// </summary>
 public void DeleteDevice(long id){using var c=new SqliteConnection(cs);c.Open();using var tx=c.BeginTransaction();foreach(var t in new[]{"Metrics","Alerts","MetricHours"}){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="DELETE FROM "+t+" WHERE DeviceId=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
// A device's checks are stored under MonitorType 'Device' with the device Id as MonitorId, in both
// the raw and the hourly check tables.
using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM MonitorChecks WHERE MonitorType='Device' AND MonitorId=$id; DELETE FROM CheckHours WHERE MonitorType='Device' AND MonitorId=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
using var cmd2=c.CreateCommand();cmd2.Transaction=tx;cmd2.CommandText="DELETE FROM Devices WHERE Id=$id";cmd2.Parameters.AddWithValue("$id",id);cmd2.ExecuteNonQuery();tx.Commit();}
 /// <summary>
 /// CheckedAt is written in round-trip "O" format. Maintenance and the history queries compare it
 /// as text with other timestamps.
 /// </summary>
 public void AddMetric(long id,LinuxMetrics m){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO Metrics(DeviceId,CheckedAt,Cpu,Memory,Disk,Uptime) VALUES($d,$t,$c,$m,$k,$u)";cmd.Parameters.AddWithValue("$d",id);cmd.Parameters.AddWithValue("$t",m.CheckedAt.ToString("O"));cmd.Parameters.AddWithValue("$c",m.CpuPercent);cmd.Parameters.AddWithValue("$m",m.MemoryPercent);cmd.Parameters.AddWithValue("$k",m.DiskPercent);cmd.Parameters.AddWithValue("$u",m.Uptime);cmd.ExecuteNonQuery();}
 /// <summary>
 /// The creation time is taken here from the local clock, not supplied by the caller.
 /// </summary>
 public void AddAlert(long id,string severity,string message){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO Alerts(DeviceId,CreatedAt,Severity,Message) VALUES($d,$t,$s,$m)";cmd.Parameters.AddWithValue("$d",id);cmd.Parameters.AddWithValue("$t",DateTime.Now.ToString("O"));cmd.Parameters.AddWithValue("$s",severity);cmd.Parameters.AddWithValue("$m",message);cmd.ExecuteNonQuery();}
 /// <summary>
 /// Returns ready-to-display lines, newest first. Example: a row becomes "dd MMM HH:mm • severity •
 /// message", and a timestamp that does not parse shows "--" instead of the date.
 /// </summary>
 public List<string> GetRecentAlerts(int limit=5){var l=new List<string>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT CreatedAt,Severity,Message FROM Alerts ORDER BY CreatedAt DESC LIMIT $l";cmd.Parameters.AddWithValue("$l",limit);using var r=cmd.ExecuteReader();while(r.Read()){var when=DateTime.TryParse(r.GetString(0),out var t)?t.ToString("dd MMM HH:mm"):"--";l.Add($"{when}  •  {r.GetString(1)}  •  {r.GetString(2)}");}return l;}
 /// <summary>
 /// The query takes the newest limit rows in descending order, and Reverse turns them into
 /// oldest-first order for charting. Example: with 200 samples and limit 60, the result is the
 /// latest 60, oldest first. Hourly roll-ups are not included.
 /// </summary>
 public List<MetricPoint> GetHistory(long id,int limit=60){var l=new List<MetricPoint>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT CheckedAt,Cpu,Memory,Disk FROM Metrics WHERE DeviceId=$d ORDER BY CheckedAt DESC LIMIT $l";cmd.Parameters.AddWithValue("$d",id);cmd.Parameters.AddWithValue("$l",limit);using var r=cmd.ExecuteReader();while(r.Read())l.Add(new(){CheckedAt=DateTime.Parse(r.GetString(0)),CpuPercent=r.GetDouble(1),MemoryPercent=r.GetDouble(2),DiskPercent=r.GetDouble(3)});l.Reverse();return l;}
 /// <summary>
 /// A null status is stored as "Unknown". A responseMs of 0, the default, marks a check without a
 /// timing, and the summary averages leave it out.
 /// </summary>
 public void AddMonitorCheck(string monitorType,long monitorId,string status,long responseMs=0){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO MonitorChecks(MonitorType,MonitorId,CheckedAt,Status,ResponseMs) VALUES($t,$i,$d,$s,$r)";cmd.Parameters.AddWithValue("$t",monitorType);cmd.Parameters.AddWithValue("$i",monitorId);cmd.Parameters.AddWithValue("$d",DateTime.Now.ToString("O"));cmd.Parameters.AddWithValue("$s",status??"Unknown");cmd.Parameters.AddWithValue("$r",responseMs);cmd.ExecuteNonQuery();}
 /// <summary>
 /// The inner UNION ALL always yields two rows, one from raw checks and one from CheckHours, and
 /// the outer query adds them. Only healthy and warning statuses count as available. The average
 /// covers only positive response times. Example: raw times 0, 100 and 300 plus an hour with
 /// ResponseSum 600 and ResponseCount 2 give 1000 / 4 = 250 ms.
 /// </summary>
 public (int Checks,int Available,double AverageMs) GetCheckSummary(string monitorType,long monitorId,DateTime since){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COALESCE(SUM(Samples),0),COALESCE(SUM(Available),0),\nCOALESCE(SUM(ResponseSum),0),COALESCE(SUM(ResponseCount),0)\nFROM (\n SELECT COUNT(*) Samples,COALESCE(SUM(CASE WHEN lower(Status) IN ('healthy','warning') THEN 1 ELSE 0 END),0) Available,\n COALESCE(SUM(CASE WHEN ResponseMs>0 THEN ResponseMs ELSE 0 END),0) ResponseSum,\n COALESCE(SUM(CASE WHEN ResponseMs>0 THEN 1 ELSE 0 END),0) ResponseCount\n FROM MonitorChecks WHERE MonitorType=$t AND MonitorId=$i AND CheckedAt >= $s\n UNION ALL\n SELECT COALESCE(SUM(Samples),0),COALESCE(SUM(Available),0),COALESCE(SUM(ResponseSum),0),COALESCE(SUM(ResponseCount),0)\n FROM CheckHours WHERE MonitorType=$t AND MonitorId=$i AND Hour >= $s\n)";cmd.Parameters.AddWithValue("$t",monitorType);cmd.Parameters.AddWithValue("$i",monitorId);cmd.Parameters.AddWithValue("$s",since.ToString("O"));using var r=cmd.ExecuteReader();r.Read();int checks=Convert.ToInt32(r.GetInt64(0));int available=Convert.ToInt32(r.GetInt64(1));double sum=r.GetDouble(2);long count=r.GetInt64(3);return (checks,available,count>0?sum/count:0);}
 /// <summary>
 /// Only raw checks are read. Once maintenance removes them all, or when none were recorded,
 /// ExecuteScalar yields null and "--" is returned.
 /// </summary>
 public string GetLatestCheckStatus(string monitorType,long monitorId){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Status FROM MonitorChecks WHERE MonitorType=$t AND MonitorId=$i ORDER BY CheckedAt DESC LIMIT 1";cmd.Parameters.AddWithValue("$t",monitorType);cmd.Parameters.AddWithValue("$i",monitorId);return cmd.ExecuteScalar() as string??"--";}
 /// <summary>
 /// Incidents are counted on each transition from an available status (healthy or warning,
 /// case-insensitive) to any other status, or on a failed first check while no hours are rolled up
 /// (after a roll-up the check before the first raw one is gone). The window runs over all raw
 /// checks before the time filter, so a failure just after $s still compares with the check before
 /// it. Rolled-up hours add their stored counts.
 /// </summary>
 public int GetIncidentCount(string monitorType,long monitorId,DateTime since){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COALESCE((SELECT SUM(Incidents) FROM CheckHours WHERE MonitorType=$t AND MonitorId=$i AND Hour >= $s),0)\n+ COALESCE((SELECT SUM(CASE WHEN lower(Status) NOT IN ('healthy','warning')\n AND (PreviousStatus IS NULL AND NOT EXISTS(SELECT 1 FROM CheckHours WHERE MonitorType=$t AND MonitorId=$i) OR lower(PreviousStatus) IN ('healthy','warning')) THEN 1 ELSE 0 END)\n FROM (SELECT CheckedAt,Status,LAG(Status) OVER(ORDER BY Id) PreviousStatus\n FROM MonitorChecks WHERE MonitorType=$t AND MonitorId=$i) WHERE CheckedAt >= $s),0)";cmd.Parameters.AddWithValue("$t",monitorType);cmd.Parameters.AddWithValue("$i",monitorId);cmd.Parameters.AddWithValue("$s",since.ToString("O"));return Convert.ToInt32(cmd.ExecuteScalar()??0);}
/// <summary>
/// The flag is static, so it is shared by all instances; 0 means the loop has not started and 1
/// means it has.
/// </summary>
static int maintenanceStarted;
/// <summary>
/// The first pass runs at once, then one every 24 hours for the life of the process. An exception
/// is logged and the loop carries on to the next pass.
/// </summary>
async Task MaintenanceLoopAsync(){while(true){try{await Task.Run(PerformHistoryMaintenance);}catch(Exception ex){AppLogger.Error(ex);}await Task.Delay(TimeSpan.FromHours(24));}}
void PerformHistoryMaintenance()
{
 // Both cutoffs are cut down to the start of the hour, so only complete hours are rolled up.
 // Example: at 14:37 with RawDays 7, raw rows before 14:00 seven days earlier are summarised. A
 // check at 14:05 on that day sorts after the cutoff text, because its longer string starts with
 // the same characters.
 var retention=HistoryRetentionSettings.Load(); var cutoff=DateTime.Now.AddDays(-retention.RawDays).ToString("yyyy-MM-ddTHH:00:00"); var hourCutoff=DateTime.Now.AddDays(-retention.HourlyDays).ToString("yyyy-MM-ddTHH:00:00");
 // Waits up to 30 seconds for a lock held by another connection rather than failing at once with a
 // busy error.
 using var c=new SqliteConnection(cs);c.Open();using(var pragma=c.CreateCommand()){pragma.CommandText="PRAGMA busy_timeout=30000";pragma.ExecuteNonQuery();}
 // Roll-up and deletes share one transaction, so raw rows are removed only if their sums were
 // written in the same commit.
 using(var tx=c.BeginTransaction()){
 // substr(CheckedAt,1,13) keeps the date and hour, so a check at 10:15:30 groups into the row
 // ending T10:00:00. Sums are stored rather than averages, so a merged hour stays exact; readers
 // divide by Samples. CpuPeak keeps the larger of the stored and the new maximum.
 Execute(c,tx,"INSERT INTO MetricHours(DeviceId,Hour,Samples,CpuSum,MemorySum,DiskSum,CpuPeak)\nSELECT DeviceId,substr(CheckedAt,1,13)||':00:00',COUNT(*),SUM(Cpu),SUM(Memory),SUM(Disk),MAX(Cpu)\nFROM Metrics WHERE CheckedAt < $cutoff GROUP BY DeviceId,substr(CheckedAt,1,13)\nON CONFLICT(DeviceId,Hour) DO UPDATE SET\nSamples=Samples+excluded.Samples,CpuSum=CpuSum+excluded.CpuSum,\nMemorySum=MemorySum+excluded.MemorySum,DiskSum=DiskSum+excluded.DiskSum,\nCpuPeak=MAX(CpuPeak,excluded.CpuPeak)",cutoff);
 // CheckHours rows are built from a window over the whole MonitorChecks table, filtered only
 // afterwards, so the first rolled-up check of an hour still sees the status before it. Example:
 // Healthy, Down, Down gives one incident, not two. Filtering inside the subquery would count a
 // spurious incident at the cutoff edge. The first raw check left after an earlier pass has no
 // previous status, so it counts only while the monitor has no rolled-up hours.
 Execute(c,tx,"INSERT INTO CheckHours(MonitorType,MonitorId,Hour,Samples,Available,ResponseSum,ResponseCount,Incidents)\nSELECT MonitorType,MonitorId,substr(CheckedAt,1,13)||':00:00',COUNT(*),\nSUM(CASE WHEN lower(Status) IN ('healthy','warning') THEN 1 ELSE 0 END),\nSUM(CASE WHEN ResponseMs>0 THEN ResponseMs ELSE 0 END),\nSUM(CASE WHEN ResponseMs>0 THEN 1 ELSE 0 END),\nSUM(CASE WHEN lower(Status) NOT IN ('healthy','warning') AND\n(PreviousStatus IS NULL AND NOT EXISTS(SELECT 1 FROM CheckHours h WHERE h.MonitorType=x.MonitorType AND h.MonitorId=x.MonitorId)\nOR lower(PreviousStatus) IN ('healthy','warning')) THEN 1 ELSE 0 END)\nFROM (SELECT MonitorType,MonitorId,CheckedAt,Status,ResponseMs,\nLAG(Status) OVER(PARTITION BY MonitorType,MonitorId ORDER BY Id) PreviousStatus FROM MonitorChecks) x\nWHERE CheckedAt < $cutoff GROUP BY MonitorType,MonitorId,substr(CheckedAt,1,13)\nON CONFLICT(MonitorType,MonitorId,Hour) DO UPDATE SET\nSamples=Samples+excluded.Samples,Available=Available+excluded.Available,\nResponseSum=ResponseSum+excluded.ResponseSum,ResponseCount=ResponseCount+excluded.ResponseCount,\nIncidents=Incidents+excluded.Incidents",cutoff);
 // The same cutoff is used as for the roll-ups above, so every deleted raw row has already been
 // added to an hour row.
 Execute(c,tx,"DELETE FROM Metrics WHERE CheckedAt < $cutoff",cutoff);Execute(c,tx,"DELETE FROM MonitorChecks WHERE CheckedAt < $cutoff",cutoff);
 // Execute always binds $cutoff, so hourCutoff is passed in that slot to expire hour rows older
 // than HourlyDays.
 Execute(c,tx,"DELETE FROM MetricHours WHERE Hour < $cutoff",hourCutoff);Execute(c,tx,"DELETE FROM CheckHours WHERE Hour < $cutoff",hourCutoff);
 tx.Commit();}
 // page_count and freelist_count are read after the commit to measure how much of the file the
 // deletes freed.
 using var pages=c.CreateCommand();pages.CommandText="PRAGMA page_count";long total=Convert.ToInt64(pages.ExecuteScalar());using var free=c.CreateCommand();free.CommandText="PRAGMA freelist_count";long spare=Convert.ToInt64(free.ExecuteScalar());
 // Rewrites the file only when it has more than 1000 pages and over a quarter of them are free.
 // Example: 4000 pages with 1001 free triggers VACUUM, while 1000 free does not. It runs outside
 // the transaction because SQLite cannot VACUUM inside one.
 if(total>1000 && spare>total/4){using var vac=c.CreateCommand();vac.CommandText="VACUUM";vac.ExecuteNonQuery();}
}
/// <summary>
/// Runs one statement on the maintenance transaction with its single $cutoff parameter bound.
/// </summary>
static void Execute(SqliteConnection c,SqliteTransaction tx,string sql,string cutoff){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;cmd.Parameters.AddWithValue("$cutoff",cutoff);cmd.ExecuteNonQuery();}
 /// <summary>
 /// Returns every website monitor sorted by Name, including those created by the migration in
 /// Initialise.
 /// </summary>
 public List<WebsiteMonitor> GetWebsiteMonitors(){var l=new List<WebsiteMonitor>();using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,Name,Url FROM WebsiteMonitors ORDER BY Name";using var r=cmd.ExecuteReader();while(r.Read())l.Add(new(){Id=r.GetInt64(0),Name=r.GetString(1),Url=r.GetString(2)});return l;}
 /// <summary>
 /// As in AddDevice, the trailing last_insert_rowid() gives the new monitor's Id.
 /// </summary>
 public long AddWebsiteMonitor(WebsiteMonitor w){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO WebsiteMonitors(Name,Url) VALUES($n,$u);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("$n",w.Name);cmd.Parameters.AddWithValue("$u",w.Url);return (long)(cmd.ExecuteScalar()??0L);}
 /// <summary>
 /// Deletes only the WebsiteMonitors row that matches the Id.
 /// </summary>
 public void DeleteWebsiteMonitor(long id){using var c=new SqliteConnection(cs);c.Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM WebsiteMonitors WHERE Id=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
}
