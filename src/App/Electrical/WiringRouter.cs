/*
 * Wiring data shared by the commands that read the cable counts written on conduits.
 * StandardSizesMm2 lists the NBR 5410 conductor sections, in mm², for which a conduit carries one
 * count parameter per conductor role (for example "2,5mm²_Fase A").
 */
namespace App.Electrical
{
    public static class WiringRouter
    {
        public static readonly double[] StandardSizesMm2 =
            { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0 };
    }
}
