net stop AlohaWindowsService
net start AlohaWindowsService
