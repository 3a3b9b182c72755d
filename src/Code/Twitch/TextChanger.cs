using UnityEngine.UI;

// Keeps a Text showing a value, writing it only when the value changes.
public class TextChanger<T>
{
	Text text;
	T value;

	public TextChanger(Text text, T value)
	{
		this.text = text;
		this.value = value;
		text.text = value.ToString();
	}

	public void Update(T newValue)
	{
		if (!newValue.Equals(value))
		{
			value = newValue;
			text.text = newValue.ToString();
		}
	}
}
