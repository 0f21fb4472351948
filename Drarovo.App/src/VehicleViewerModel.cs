namespace Drarovo.App;

/// <summary>Presentation metadata for the vehicle viewer.</summary>
internal sealed record VehicleViewerModel(string Id, string AssetFile, string LabelEs,
    string AltEs, string CameraOrbit, string CameraTarget, string FieldOfView);
