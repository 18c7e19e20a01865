/// <summary>
/// How serious a logged message is; warnings and errors are logged whatever their LogLevel.
/// </summary>
public enum ErrorLevel
{
	Info,
	Warning,
	Error
}
