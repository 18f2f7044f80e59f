/*
 * Converts between centimetres, as the page-margin boxes show them, and twips, the model's unit
 * (1440 per inch, so 2 cm is 1134 twips).
 */
namespace Valneren.Editor.Model;

/// <summary>Перевод сантиметров в твипы и обратно.</summary>
public static class Twips
{
    public static int FromCm(double cm) => (int)Math.Round(cm * 1440 / 2.54);

    public static double ToCm(int twips) => twips * 2.54 / 1440;
}
