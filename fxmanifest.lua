fx_version 'cerulean'
game 'gta5'

server_script 'MiviTo.Server.net.dll'
client_script 'MiviTo.Client.net.dll'

files {
    'MenuAPI.dll',
    'Newtonsoft.Json.dll',
    'settings.ini',
    'SpawnableObjects.json'
}
