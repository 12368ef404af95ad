/// <summary>
/// Success carries a Value and a null ErrorMessage. Failure carries default(T) and a message.
/// </summary>
public class ValueResult<T>
{
    public bool IsSuccess { get; private set; }
    public string ErrorMessage { get; private set; }
    public T Value { get; private set; }

    private ValueResult(T value, bool isSuccess, string errorMessage)
    {
        Value = value;
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    // Cria um resultado de sucesso
    public static ValueResult<T> Success(T value) => new ValueResult<T>(value, true, null);

    // Cria um resultado de falha com mensagem de erro
    public static ValueResult<T> Failure(string errorMessage) => new ValueResult<T>(default, false, errorMessage);
}
