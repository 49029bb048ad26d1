using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace ChestnyZnakCli;

// Одна страница PDF-документа в растрированной форме.
//   Image - растрированная страница
//   TotalPages - сколько всего страниц в документе
//   WidthPt / HeightPt - размеры страницы в пунктах PDF (1 пункт = 1/72 дюйма)
//   Images - растровые картинки, лежащие на этой странице
//   TextChars - глифы текста на этой странице
//   SecondPageCornerNumber - номер, считанный со второй страницы этикетки
public record PdfLabelPage(
    BitmapSource Image,
    int TotalPages,
    double WidthPt,
    double HeightPt,
    IReadOnlyList<PdfImageBounds> Images,
    IReadOnlyList<PdfTextChar> TextChars,
    int SecondPageCornerNumber);
