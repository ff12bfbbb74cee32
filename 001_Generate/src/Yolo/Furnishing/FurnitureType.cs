/*
 * Furniture and door kinds; ExternalFurnitureLibrary keys its sizes and block definitions by these
 * values.
 */
namespace Yolo.Furnishing
{
    public enum FurnitureType
    {
        Bed,
        Shower,
        Toilet,
        Sink,
        Sofa,
        Table,
        KitchenCounter,
        Shelving,
        MeterBox,
        InteriorDoor,
        EntranceDoor,
        Other_Furniture
    }
}
