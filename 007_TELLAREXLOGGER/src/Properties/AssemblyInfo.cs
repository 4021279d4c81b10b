// Applies the code configuration when log4net creates this assembly's repository.
[assembly: TELLAREX.LOGGER.ConfigMyLog]
