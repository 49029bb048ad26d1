using System.Windows;
using System.Windows.Media.Imaging;

namespace ChestnyZnakCli;

/// <summary>Страница PDF после рендера.</summary>
public record RenderedPdfPage(BitmapSource Image, int Number, int Total);

/// <summary>Прямоугольник изображения на PDF-странице в пунктах PDF.</summary>
public record PdfImageBounds(double LeftPt, double BottomPt, double RightPt, double TopPt);

/// <summary>Символ текста PDF с границами глифа в пунктах PDF.</summary>
public record PdfTextChar(int CodePoint, double LeftPt, double BottomPt, double RightPt, double TopPt);
