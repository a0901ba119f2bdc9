namespace Plugin.Industry.Eqp3C.Material;

/// <summary>物料当前所在；IsKnown 为 false 时按高风险处理。</summary>
public sealed record TrackedLocation(string Location, bool IsKnown);
