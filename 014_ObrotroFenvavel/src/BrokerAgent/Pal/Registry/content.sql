-- First content of the agent's registry store: what a started agent reads before it can go on.
-- Loaded after schema.sql; existing keys and values are left as they are (ON CONFLICT DO NOTHING).

INSERT INTO "Key" ("Path") VALUES
    ('HKLM\Software\'),
    ('HKLM\Software\Obrotro\'),
    -- BrokerAgent.ActualOnStart opens it and hands it to InformationManager (VdaRegistryKey).
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\'),
    -- InformationManager.SuppressRegistration, read at start, opens State2 without a null check.
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\State2\'),
    -- RegistryPolicyName: the CurrentSettingsVersion/RegisteredDdcFqdn setters and MxPolicyManager
    -- open it for writing and do not create it.
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Policy\'),
    -- PluginManager.LoadPlugins: one subkey per plug-in.
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\'),
    -- The session list (value "{GUID}" = session id), filled by the session stack; empty: no session.
    ('HKLM\Software\Obrotro\Ica\'),
    ('HKLM\Software\Obrotro\Ica\Session\'),
    ('HKLM\Software\Obrotro\Ica\Session\CtxSessions\'),
    -- Registry.ClassesRoot: the file type associations (FtaModel), one subkey per extension and
    -- file type; empty: none registered.
    ('HKLM\Software\Classes\')
ON CONFLICT DO NOTHING;

INSERT INTO "Value" ("Name", "ValueDWORD", "ValueSZ", "KeyID")
SELECT v."Name", v."ValueDWORD", v."ValueSZ", k."ID"
FROM (VALUES
    -- InformationManager.HardCodedControllers / HardCodedControllerPort (default port 80).
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\', 'ListOfDDCs', NULL::integer, 'localhost'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\', 'ControllerRegistrarPort', 80, NULL::text),
    -- 010 DirectorPluginSyncImp.GetScript: Path.Combine(ScriptPath, name + ScriptExtension(".sh")).
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\', 'ScriptPath', NULL, '/var/xdl'),
    -- Plug-ins: AssemblyName carries ".dll", as Path.GetExtension would take ".Plugin" etc. of a
    -- dotted name for the extension. Active/NeedCommandQueues/ReceivesNotifications are DWORD 0/1.
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\', 'AssemblyName', NULL, 'Obrotro.Dmc.Vda.Plugin.dll'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\', 'ClassName', NULL, 'Obrotro.Dmc.Vda.Plugin.DirectorVdaPlugin'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\', 'Active', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\', 'NeedCommandQueues', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\DirectorVdaPlugin\', 'ReceivesNotifications', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\', 'AssemblyName', NULL, 'Obrotro.Monitor.dll'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\', 'ClassName', NULL, 'Obrotro.Monitor.VdaPlugin.MonitorVdaPlugin'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\', 'Active', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\', 'NeedCommandQueues', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\MonitorVdaPlugin\', 'ReceivesNotifications', 0, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\', 'AssemblyName', NULL, 'Obrotro.Fenvavel.WakeOnLanPlugin.dll'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\', 'ClassName', NULL, 'Obrotro.Fenvavel.WakeOnLanPlugin.VdaPlugin'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\', 'Active', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\', 'NeedCommandQueues', 0, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WakeOnLanPlugin\', 'ReceivesNotifications', 0, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\', 'AssemblyName', NULL, 'Obrotro.WmiProxyPlugin.dll'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\', 'ClassName', NULL, 'Obrotro.WmiProxyPlugin.WmiProxy'),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\', 'Active', 1, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\', 'NeedCommandQueues', 0, NULL),
    ('HKLM\Software\Obrotro\VirtualDesktopAgent\Plugins\WmiProxyPlugin\', 'ReceivesNotifications', 0, NULL)
) AS v("Path", "Name", "ValueDWORD", "ValueSZ")
JOIN "Key" k ON LOWER(k."Path") = LOWER(v."Path")
ON CONFLICT DO NOTHING;
