namespace DalmeRia.Protocol;
/// <summary>
/// Each command has an explicit number, so reordering members leaves its value unchanged.
/// </summary>
public enum WindowsPipeCommand{Status=0,Disconnect=1,Connect=2,Probe=3,CancelProbe=4,ProbeProgress=5,MeasureTunnelLatency=6}
