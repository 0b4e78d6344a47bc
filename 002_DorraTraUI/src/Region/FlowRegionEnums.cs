/*
 * Coordinate basis, image pick modes and screen pick targets for region selection.
 */
namespace DorraTra.UI.Region;

public enum FlowCoordinateBasis { Image, Screen }

public enum FlowImagePickMode { Point, Range }

public enum FlowScreenPickKind { Region, Window, Monitor, AllScreens }
