namespace Oblatix.ManicTime.Server;

public class UserNotFoundException() : NotFoundException("User not found.");
