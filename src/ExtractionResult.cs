/*
 * Declares the record that carries the extracted text, a summary and a status string for one
 * document.
 */
namespace Seeker;

public sealed record ExtractionResult(string Text, string Summary, string Status);
