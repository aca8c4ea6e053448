/*
 * Reads a whole text file after checking the path. A blank path and a missing file each fail with
 * their own exception. Read and access errors are rethrown with the path added to the message and
 * the original kept as the inner exception.
 */
namespace LuaTester_VSCode_Extension_Server.Helpers
{
    public class FileLoader
    {
        public static string LoadText(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Путь к файлу не может быть пустым", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Файл не найден: {filePath}");

            try
            {
                return File.ReadAllText(filePath);
            }
            catch (IOException ex)
            {
                throw new IOException($"Ошибка чтения файла: {filePath}", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessException($"Нет доступа к файлу: {filePath}", ex);
            }
        }
    }
}
